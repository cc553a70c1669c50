// Stand-in for the KTPlay community SDK, whose service can't be had here: it keeps the signed-in
// game user and has no notification to show.
using System;

namespace common
{
	public class KTPlay
	{
		public static readonly KTPlay instance = new KTPlay();

		string userId;

		public void LoginWithGameUser(string userId)
		{
			this.userId = userId;
		}

		// Shows the community page, which needs a signed-in user.
		public bool Show()
		{
			return userId != null;
		}

		public void ShowInterstitialNotification(string id, Action<string, bool> done)
		{
			done(id, false);
		}
	}
}
