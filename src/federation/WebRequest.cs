/*
 * Turns the fields into a url-encoded form, sent in the query for GET and in the body for POST.
 * The worker writes status, code, payload, cookies and headers into locals that the completion
 * delegate reads once CommonApplication runs it on a later frame. The callback is always called,
 * even after a failure, and gets whatever the worker managed to fill in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using SimpleJSON;
using UnityEngine;
using common;

namespace federation {
	/// <summary>
	/// Calls a function of a backend service off the main thread; the callback runs on the main
	/// thread. A call that does not answer 200 is logged and reported to the Error service.
	/// </summary>
	public static class WebRequest {
		/// <summary>
		/// status is Success unless the request itself threw. code stays 0 when no response
		/// arrived. payload is null when the body is not a JSON object.
		/// </summary>
		public delegate void Callback(WebExceptionStatus status, HttpStatusCode code, JSONClass payload, CookieCollection cookies, WebHeaderCollection headers);

		public class Context {
			public bool muteErrorLog;
			// Set on the reporter's own calls, so that a failed report is not reported again.
			public bool reportingError;
		}

		public static void Get(Uri srv, string func, Dictionary<string, object> fields, Callback callback, Context context = null) {
			Send("GET", srv, func, null, fields, callback, context);
		}

		public static void Post(Uri srv, string func, Dictionary<string, object> fields, Callback callback, Context context = null) {
			Send("POST", srv, func, null, fields, callback, context);
		}

		public static void PostWithAuth(Uri srv, string func, Auth auth, Dictionary<string, object> fields, Callback callback) {
			Send("POST", srv, func, auth, fields, callback, null);
		}

		public static bool IsClientSideError(HttpStatusCode code) {
			return (int)code >= 400 && (int)code < 500;
		}

		static void Send(string method, Uri srv, string func, Auth auth, Dictionary<string, object> fields, Callback callback, Context context) {
			var url = Config.MakeUri(srv, func);
			var form = new StringBuilder();
			// A null value is sent as empty text, e.g. {a: 1, b: null} becomes "a=1&b=".
			foreach (var field in fields) {
				if (form.Length > 0)
					form.Append('&');
				form.Append(Uri.EscapeDataString(field.Key)).Append('=').Append(Uri.EscapeDataString(field.Value != null ? field.Value.ToString() : string.Empty));
			}

			var status = WebExceptionStatus.Success;
			HttpStatusCode code = 0;
			JSONClass payload = null;
			CookieCollection cookies = null;
			WebHeaderCollection headers = null;
			CommonApplication.PerformTaskAsync(delegate {
				HttpWebResponse response = null;
				try {
					var req = (HttpWebRequest)System.Net.WebRequest.Create(method == "GET" ? new Uri(url + "?" + form) : url);
					req.Method = method;
					// With an Auth, its container carries the session cookies across calls.
					// Without one, each call starts with no cookies.
					req.CookieContainer = auth != null ? auth.cookieContainer : new CookieContainer();
					if (method == "POST") {
						var body = Encoding.UTF8.GetBytes(form.ToString());
						req.ContentType = "application/x-www-form-urlencoded";
						using (var stream = req.GetRequestStream())
							stream.Write(body, 0, body.Length);
					}
					response = (HttpWebResponse)req.GetResponse();
				} catch (WebException e) {
					status = e.Status;
					response = e.Response as HttpWebResponse;
				} catch (Exception) {
					status = WebExceptionStatus.UnknownError;
				}
				// With no response, e.g. a refused connection, code stays 0. The completion then
				// logs the failure, reports it, and calls back with null payload, cookies and
				// headers.
				if (response == null)
					return;
				using (response) {
					code = response.StatusCode;
					cookies = response.Cookies;
					headers = response.Headers;
					try {
						using (var reader = new StreamReader(response.GetResponseStream()))
							payload = JSON.Parse(reader.ReadToEnd()) as JSONClass;
					} catch (Exception) {
						payload = null;
					}
				}
			}, null, delegate {
				if (code != HttpStatusCode.OK) {
					context = context ?? new Context();
					if (!context.muteErrorLog)
						Debug.LogError("federation: " + method + " " + url + " failed: " + status + " " + (int)code);
					if (!context.reportingError)
						Error.instance.Post(auth, srv, func, fields, code, payload);
				}
				callback(status, code, payload, cookies, headers);
			});
		}
	}
}
