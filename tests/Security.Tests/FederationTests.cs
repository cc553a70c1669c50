using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SimpleJSON;
using UnityEngine;
using common;
using federation;
using Xunit;

public class FederationTests
{
	/// <summary>
	/// Shared by all tests, since Fed.Init runs only once.
	/// </summary>
	static Auth auth;
	static string trackingDir = Path.Combine(Host.fedDir, "tracking");

	// Fed.Init runs once, as in the game; this waits until it has signed in.
	static Auth Connect()
	{
		// Set on every call, as other tests may change it.
		Application.persistentDataPath = Host.fedDir;
		if (auth == null)
		{
			Fed.instance.Init("test:1.0:Android:GooglePlay");
			// The game keeps its Auth private, so it is read by reflection.
			auth = (Auth)typeof(Fed).GetField("auth", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Fed.instance);
		}
		Assert.True(Host.Pump(() => auth.authorized));
		return auth;
	}

	static void UseEve(string url)
	{
		Config.eveUrl = new Uri(url);
		Eve.instance.Init();
		Assert.True(Host.Pump(() => Eve.instance.GetUrl("Tracking") == new Uri(url)));
	}

	static JSONClass Event(string key, JSONNode value)
	{
		var json = new JSONClass();
		json[key] = value;
		return json;
	}

	[Fact]
	public void ConnectDiscoversAndSignsIn()
	{
		var auth = Connect();
		Assert.Equal(new Uri(Host.url), Eve.instance.GetUrl("Auth"));
		Assert.Contains("signed in Anonymous user " + Device.uuid + " of test:1.0:Android:GooglePlay for TrackingWrite", Host.Since(0));
		Assert.Equal("token", auth.cookieContainer.GetAllCookies().Single().Name);

		// A renewal that fails ends; actions wait for the token of the next one, and so does an
		// action asked for while that one is in flight.
		var tokens = new List<int>();
		// The server lives only long enough for discovery, so later calls there fail.
		string offline = BackendServer.LoopbackUrl();
		using (BackendServer.Start(offline, Host.dlcRoot))
			UseEve(offline);
		// The first renewal fails; its action runs only with the next renewal's token.
		auth.PerformAuthorizedAction(() => tokens.Add(auth.cookieContainer.Count), true);
		Assert.True(Host.Pump(() => auth.authorized));
		UseEve(Host.url);
		auth.PerformAuthorizedAction(() => tokens.Add(auth.cookieContainer.Count), true);
		// Asked for while that renewal is in flight.
		auth.PerformAuthorizedAction(() => tokens.Add(auth.cookieContainer.Count));
		Assert.True(Host.Pump(() => tokens.Count == 3));
		// Every action saw exactly one cookie.
		Assert.Equal(new[] { 1, 1, 1 }, tokens);
	}

	[Fact]
	public void TracksEventsAndMergesSavedPacksOnResume()
	{
		Connect();
		int mark = Host.mark;
		Fed.instance.Tracking_Critical("crash", Event("where", "menu"));
		Assert.True(Host.Pump(() => Host.Since(mark).Contains("{\"_event_id\":\"crash\"")));
		Assert.Contains("\"where\":\"menu\"", Host.Since(mark));
		Assert.True(Host.Pump(() => Directory.GetFiles(trackingDir).Length == 0));

		// With level_start and gold, two more than the 1000 unsent events kept: the two oldest go.
		for (int i = 0; i < 1000; i++)
			Fed.instance.Tracking_Track("bulk", Event("n", new JSONData(i)));
		Fed.instance.Tracking_Track("level_start", Event("level", new JSONData(3)));
		// Each pause saves the unsent events as a file in trackingDir.
		EngineLoop.Pause(true);
		Fed.instance.Tracking_TrackValue("gold", 120);
		EngineLoop.Pause(true);
		// A truncated pack alongside the two saved ones.
		File.WriteAllText(Path.Combine(trackingDir, "t_0"), "[{\"_event_id\":");
		Assert.Equal(3, Directory.GetFiles(trackingDir).Length);
		mark = Host.mark;
		// Resuming merges the saved packs into one file and sends it in a single POST.
		EngineLoop.Pause(false);
		Assert.Single(Directory.GetFiles(trackingDir));
		Assert.True(Host.Pump(() => Directory.GetFiles(trackingDir).Length == 0));
		string sent = Host.Since(mark);
		Assert.Single(Regex.Matches(sent, "POST /log"));
		Assert.Contains("\"_event_id\":\"level_start\"", sent);
		Assert.Contains("\"value\":120", sent);
		// "\"n\":1}" does not match n = 10 and above, so this checks only that n = 1 was dropped.
		Assert.DoesNotContain("\"n\":1}", sent);
		Assert.Contains("\"n\":2}", sent);
	}

	[Fact]
	public void TrackingDropsRejectedPacksAndKeepsUnsentOnes()
	{
		Connect();
		int mark = Host.mark;
		// NaN makes the server answer 400, and the rejected pack is deleted, not kept.
		Fed.instance.Tracking_Critical("broken", Event("value", new JSONData(float.NaN)));
		Assert.True(Host.Pump(() => Host.Since(mark).Contains("/log -> 400")));
		Assert.True(Host.Pump(() => Directory.GetFiles(trackingDir).Length == 0));

		string offline = BackendServer.LoopbackUrl();
		using (BackendServer.Start(offline, Host.dlcRoot))
			UseEve(offline);
		mark = Host.mark;
		Fed.instance.Tracking_Critical("offline", new JSONClass());
		Assert.True(Host.Pump(() => Host.Since(mark).Contains("failbackLogging")));
		// Over 30 frames the failure is reported to fed_error only once, and the pack stays on
		// disk.
		Host.Frames(30);
		Assert.Single(Regex.Matches(Host.Since(mark), "POST /fed_error"));
		Assert.Single(Directory.GetFiles(trackingDir));

		UseEve(Host.url);
		// Pausing and resuming sends the pack saved while offline.
		EngineLoop.Pause(true);
		EngineLoop.Pause(false);
		Assert.True(Host.Pump(() => Directory.GetFiles(trackingDir).Length == 0));
		Assert.Contains("\"_event_id\":\"offline\"", Host.Since(mark));
	}

	[Fact]
	public void FailedCallsAreReportedWithThePasswordMasked()
	{
		Connect();
		int mark = Host.mark;
		Federation.instance.Authorize(UserType.Anonymous, "tester", "");
		Assert.True(Host.Pump(() => Host.Since(mark).Contains("error report")));
		string report = Host.Since(mark).Split('\n').First(line => line.Contains("error report"));
		Assert.Contains("url=" + Host.url + "auth code=400", report);
		// The body is quoted inside the report, hence the escaped quotes; the password reads ***
		// even when empty.
		Assert.Contains("\\\"user_pass\\\":\\\"***\\\"", report);
	}
}
