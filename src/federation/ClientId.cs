/*
 * Holds a client's product id, version, platform and channel, and converts them to and from one
 * colon-joined string. ToString builds that string on first call and caches it, and FromString
 * splits such a string back into a new instance.
 */
using System;
using System.Text;

namespace federation
{
	/// <summary>
	/// Pid, version, platform, channel.
	/// </summary>
	public class ClientId
	{
		#region private members
		/// <summary>
		/// Cached result of ToString. It stays valid because the properties have private setters
		/// and are set only in the constructor.
		/// </summary>
		string cachedClientIdString;
		#endregion private members
		
		#region public interface
		public ClientId (string pid, string version, Platform platform, Channel channel) {
			this.pid = pid;
			this.version = version;
			this.platform = platform;
			this.channel = channel;
		}
		
		/// <summary>
		/// Product identifier
		/// </summary>
		public string pid { get; private set; }
		
		/// <summary>
		/// Product version
		/// </summary>
		public string version { get; private set; }
		
		/// <summary>
		/// Product platform
		/// </summary>
		public Platform platform { get; private set; }
		
		/// <summary>
		/// Product channel
		/// </summary>
		public Channel channel { get; private set; }
		public override string ToString ()
		{
			if (string.IsNullOrEmpty(cachedClientIdString)) {
				StringBuilder sb = new StringBuilder();
				sb.Append(pid);
				sb.Append(":");
				sb.Append(version);
				sb.Append(":");
				sb.Append(platform);
				sb.Append(":");
				sb.Append(channel);
				cachedClientIdString = sb.ToString();
			}
			
			return cachedClientIdString;
		}
		
		public static ClientId FromString (string clientId) { 
			// Expects the four-part layout ToString produces. For example, "app:1.2:X:Y" gives pid
			// "app", version "1.2", and enum-parsed platform and channel. Any parts after the
			// fourth are ignored.
			string[] cmps = clientId.Split(new char[]{':'});
			
			return new ClientId(cmps[0], cmps[1], 
				common.StringToEnum.ToEnum<Platform>(cmps[2]), 
				common.StringToEnum.ToEnum<Channel>(cmps[3]));
		}
		#endregion public interface
	}
}
