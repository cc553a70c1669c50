/*
 * Signs a user in to the Auth service and keeps the token cookie for later requests. Callers queue
 * work through PerformAuthorizedAction, which waits until no sign-in is in flight. It then folds
 * scopes queued by AddScope into the held set and signs in again only if the set grew or renewal
 * was asked. Every queued action then runs and the queue is emptied.
 */
using System;
using System.Net;
using System.Text;
using System.Collections.Generic;
using SimpleJSON;

using common;

namespace federation {
public class Auth {
	private const string func_auth = "auth";
	private const string func_verify = "verify";
	private const string func_login = "login";
	UserType userType;
	string userName;
	bool authoring = false;
	bool authorizedOnce = false;
	List<string> scopes = new List<string>();
	List<string> pendingScopes = new List<string>();
	List<Action> pendingActions = new List<Action>();
	public CookieContainer cookieContainer;
	Cookie cookie;

	Uri srv {get {return InstanceTemplate<Eve>.instance.GetUrl("Auth"); } }

	public static Auth Create() {
		return new Auth();
	}

	/// <summary>
	/// True only after at least one successful sign-in and while none is in progress.
	/// </summary>
	public bool authorized { get { return authorizedOnce && !authoring; } }

	/// <summary>
	/// Scopes are only queued here. They take effect on the next PerformAuthorizedAction. With
	/// scopes "a" held, AddScope("b") leads that call to sign in with "a|b".
	/// </summary>
	public void AddScope(string scope) {
		if(!scopes.Contains(scope)) {
			pendingScopes.Add(scope);
		}
	}

	/// <summary>
	/// Runs every queued action, including those queued by other callers, in the order they were
	/// added.
	/// </summary>
	private void ConsumePendingActions() {
		foreach(var action in pendingActions) {
			action();
		}
		pendingActions.Clear();
	}

	public void PerformAuthorizedAction(Action action, bool renewAuth = false) {
		if(action != null) {
			pendingActions.Add(action);
			CommonApplication.ExecuteUnbreakableIf(()=>{
				// Waits out a sign-in in flight, which has emptied the cookie container.
				return authorized;
			}, ()=>{
				bool hasNewScope = false;
				foreach(var scope in pendingScopes) {
					if(!scopes.Contains(scope)) {
						scopes.Add(scope);
						hasNewScope = true;
					}
				}
				pendingScopes.Clear();

				if(hasNewScope || renewAuth)
					Authorize(userType, userName, Utils.Join('|', scopes), ConsumePendingActions);
				else
					ConsumePendingActions();
			});
		}
	}

	/// <summary>
	/// Replaces the cookie container and the scope list before posting. Until the reply arrives,
	/// authorized is false and the container holds no token.
	/// </summary>
	public void Authorize(UserType userType, string userName, string scope, Action complete = null) {
		authoring = true;

		cookieContainer = new CookieContainer();
		cookie = null;

		this.userType = userType;
		this.userName = userName;

		scopes = new List<string>();
		scopes.AddRange(scope.Split(new char[]{'|'}, StringSplitOptions.RemoveEmptyEntries));

		var fields = new Dictionary<string, object>() { {"client_id", InstanceTemplate<Federation>.instance.clientId},
			{ "user_type", userType.ToString() },
			{ "user_name", userName },
			{ "user_pass", GeneratePassword(userName) },
			{ "scope", Utils.Join('|', scopes) } };

		WebRequest.Post(srv, func_auth, fields, (WebExceptionStatus status, HttpStatusCode error, JSONClass payload, CookieCollection cookies, WebHeaderCollection headers) => {
			if(error == HttpStatusCode.OK) {
				authorizedOnce = true;
				// The response's cookie named "token" is re-issued with the configured path and
				// domain so the container sends it to sibling hosts.
				var tokenCookie = cookies["token"];
				cookie = new Cookie(tokenCookie.Name, tokenCookie.Value, Config.cookiePath, Config.cookieDomain);
				cookieContainer.Add(cookie);

				authoring = false;
				if(complete != null) {
					complete();
				}
			}
			// A failed sign-in ends too; the pending actions wait for the next one.
			else
				authoring = false;
		});
	}

	/// <summary>
	/// Prints only the cookie name; the value is masked.
	/// </summary>
	public void ToString(StringBuilder sb) {
		if(cookie!=null) {
			sb.Append("cookie: ");
			sb.Append(cookie.Name);
			sb.Append("=***");
		}
		else
			sb.Append("no cookie.");
	}

	public override string ToString() {
		var sb = new StringBuilder();
		ToString(sb);
		return sb.ToString();
	}

	/// <summary>
	/// Derives the password from the user name and package name. It takes the elements at indexes
	/// 8, 12, 16 and 20 of the Md5Sum result.
	/// </summary>
	public static string GeneratePassword(string userName) {
		var seed = userName + "." + Config.packageName;
		var md5 = Utils.Md5Sum(seed);
		return Utils.Format("{0}{1}{2}{3}", md5[8], md5[12], md5[16], md5[20]);
	}
}

}
