/*
 * Static endpoints, cookie scope and package identity shared by the federation classes.
 */
using System;

namespace federation {

public class Config {
	static public Uri eveUrl = new Uri("https://eve.service.example:2000");
	static public float eveExpireTime = 14400f;

	static public string packageName = UnityEngine.Application.bundleIdentifier;

	public const string cookieDomain = ".service.example";

	public const string cookiePath = "/";
	static public Uri failbackErrorUrl = new Uri("https://fed-error-001.service.example:2003/");

	/// <summary>
	/// Resolves func against uri by the usual relative-URI rules, so a base path ending in "/"
	/// keeps its last segment. A null base returns null rather than throwing.
	/// </summary>
	static public Uri MakeUri(Uri uri, string func) {
		if(uri!=null)
			return new Uri(uri, func);
		return null;
	}
}

}
