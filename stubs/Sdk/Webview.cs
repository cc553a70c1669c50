// Stand-in for the native web view, which these machines lack: it never fetches the url and
// answers with an error.
namespace common
{
	public class Webview
	{
		public enum OP
		{
			Error
		}

		public delegate void Callback(OP op, string content);

		public void OpenUrl(string url, Callback callback)
		{
			callback(OP.Error, url);
		}
	}
}
