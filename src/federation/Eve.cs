using System;
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;
using System.Net;

namespace federation
{
	/// <summary>
	/// Service discovery module
	/// </summary>
	public class Eve : InstanceTemplate<Eve>
	{
		#region private members
		const string func_config = "config";
		float expireTime;
		Dictionary<string, Uri> srvs = new Dictionary<string, Uri>();
		bool gettingSrvUrls;
		#endregion private members
		
		#region public interface
		/// <summary>
		/// Check whether Eve is initialized.
		/// </summary>
		public bool isInitialized { get; private set; }
		
		/// <summary>
		/// Getter for server time
		/// </summary>
		public common.MyTime srvTime { get; private set;}
		
		/// <summary>
		/// Load Eve service
		/// </summary>
		public void Init () {
			// Marks a fetch in flight so GetUrl and SetExpire leave it alone until the callback
			// runs.
			gettingSrvUrls = true;
			WebRequest.Get(Config.eveUrl, func_config, 
				new Dictionary<string, object>() { {"client_id", Federation.instance.clientId} },
				delegate(WebExceptionStatus status, HttpStatusCode code, JSONClass payload, CookieCollection cookies, WebHeaderCollection headers) {
					// Cleared before the status check, so a failed fetch lets the next GetUrl call
					// retry.
					gettingSrvUrls = false;
					// On any non-200 reply the cached urls, server time and expiry stay as they
					// were.
					if (code != HttpStatusCode.OK) 
					{
						return;
					}
					
					// The expiry counts from when the reply arrives, not from when the request was
					// sent.
					expireTime = Time.realtimeSinceStartup + Config.eveExpireTime;
					
					srvTime = common.MyTime.FromString(headers["Date"]);

					JSONClass fed = payload["Fed"].AsObject;
					foreach (KeyValuePair<string, JSONNode> iter in fed) 
					{
						// Existing entries are overwritten and never removed, so modules dropped
						// by the server keep their old Uri.
						srvs[iter.Key] = new Uri(iter.Value);
					}
					isInitialized = true;
				}, null);
		}
		
		/// <summary>
		/// Set Eve Expire time
		/// </summary>
		public void SetExpire (float afterSeconds = 0) {
			// Ignored during a fetch, because the callback would overwrite the expiry anyway.
			if (gettingSrvUrls) 			
			{
				return;
			}
			expireTime = Time.realtimeSinceStartup + afterSeconds;
		}
		
		/// <summary>
		/// Get server module Uri.
		/// </summary>
		public Uri GetUrl (string module) {
			// Only starts a background refresh; this call still returns the cached Uri, or null
			// before the first success.
			if (!gettingSrvUrls && Time.realtimeSinceStartup >= expireTime) {
				Init();
			}
			Uri url = null;
			srvs.TryGetValue(module, out url);
			
			return url;
		}
		
		/// <summary>
		/// Create a server object using the given creator.
		/// </summary>
		public T CreateSrv<T>(Func<T> creator) {
			return creator();
		}
		#endregion public interface
	}
}
