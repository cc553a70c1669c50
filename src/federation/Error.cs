/*
 * Reports a failed request to the error-logging service. It records the auth summary, client
 * message, request parameters with user_pass masked, target URL, status code and payload. If that
 * post fails, it is retried once at the configured fallback URL, marked with failbackLogging.
 */
using System;
using System.Net;
using System.Collections.Generic;
using SimpleJSON;
using common;
using federation;

namespace federation {

internal class Error : InstanceTemplate<Error> {
	const string loggingFunc = "fed_error";

	/// <summary>
	/// Uses the Error URL from Eve when one is known, else the fallback.
	/// </summary>
	Uri errorUrl {
		get {
			var url = InstanceTemplate<Eve>.instance.GetUrl("Error");
			if(url == null)
				url = Config.failbackErrorUrl;
			return url;
		}
	}

	public void Post(Auth auth, Uri srv, string func, Dictionary<string, object> parameters, HttpStatusCode code, JSONClass payload, string errorMessage = null) {
		var loggingUrl = errorUrl;
		var loggingBody = new JSONClass();
		if(auth!=null) {
			loggingBody["auth"] = auth.ToString();
		}

		if(!string.IsNullOrEmpty(errorMessage))
		   loggingBody["client_error"] = errorMessage;

		if(parameters!=null) {
			var maskedParameters = new JSONClass();
			foreach(var param in parameters) {
				maskedParameters[param.Key] = param.Key == "user_pass" ? "***" : param.Value.ToString();
			}
			loggingBody["parameters"] = maskedParameters.ToString();
		}

		// A null service base is recorded as "nohost/" plus the function name.
		var url = Config.MakeUri(srv, func);
		var loggingParameters = new Dictionary<string, object>() {
			{ "url", url!=null ? url.ToString() : "nohost/" + func },
			{ "code", ((int)code).ToString() },
			{ "message", payload==null ? "null": payload.ToString() },
			{ "body", loggingBody.ToString() }
		};

		// The context mutes error logging and marks the request as an error report.
		var loggingContext = new WebRequest.Context();
		loggingContext.muteErrorLog = true;
		loggingContext.reportingError = true;
		WebRequest.Post(loggingUrl, loggingFunc, loggingParameters, (_0, errorlog_code, _1, _2, _3) => {
			// Retries only when the first target was not already the fallback, so a failing
			// fallback is not posted to twice. The body is rebuilt so the retry carries the flag.
			if(errorlog_code!=HttpStatusCode.OK && loggingUrl!=Config.failbackErrorUrl) {
				loggingBody["failbackLogging"] = new JSONData(true);
				loggingParameters["body"] = loggingBody.ToString();
				WebRequest.Post(Config.failbackErrorUrl, loggingFunc, loggingParameters, (_, _, _, _, _) => {
				}, loggingContext);
			}
		}, loggingContext);
	}
}

}
