/*
 * Parses the client id, installs a certificate check and initializes Eve; Authorize and CreateSrv
 * then create services through Eve and attach an Auth to them.
 */
#region

using System;
using System.Security.Cryptography.X509Certificates;

using common;

using SimpleJSON;
using UnityEngine;

using Object = System.Object;

#endregion

namespace federation {
	public class Federation : InstanceTemplate<Federation> {
		public bool isInitialized => Eve.instance.isInitialized;

		public ClientId clientId;

		public void Init(string clientIdString) {
			// The callback applies to every ServicePointManager connection in the process and
			// accepts a certificate only when no SSL policy error was reported.
			System.Net.ServicePointManager.ServerCertificateValidationCallback =
				(sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
			clientId = ClientId.FromString(clientIdString);
			Eve.instance.Init();
		}

		public Auth Authorize(UserType userType, string userName, string scope) {
			var auth = Eve.instance.CreateSrv(Auth.Create);
			CommonApplication.ExecuteUnbreakableIf(
				() => { return this.isInitialized; }, () => { auth.Authorize(userType, userName, scope); }
			);
			return auth;
		}

		public T CreateSrv<T>(Auth auth, Func<T> creator) where T : IAuthorizable {
			var result = Eve.instance.CreateSrv(creator);
			// A null from the creator is returned as is, without being authorized.
			result?.Authorize(auth);
			return result;
		}

		public static JSONClass JsonFromPayload(Object payload) {
			// The payload must be a byte array of UTF-8 text; a parsed root that is not a JSON
			// object yields null.
			string jsonString = System.Text.Encoding.UTF8.GetString((byte[])payload);
			return JSON.Parse(jsonString) as JSONClass;
		}
	}
}
