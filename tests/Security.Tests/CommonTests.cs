using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using common;
using federation;
using Xunit;

public class CommonTests
{
	[Fact]
	public void OrdinalsBigNumbersAndCurrencies()
	{
		// 11 to 13 and 112 take "th"; 0 and negative numbers stay plain numbers.
		Assert.Equal(new[] { "1st", "2nd", "3rd", "4th", "11th", "12th", "13th", "21st", "102nd", "112th", "0", "-3" },
			Array.ConvertAll(new[] { 1, 2, 3, 4, 11, 12, 13, 21, 102, 112, 0, -3 }, n => n.ToOrdinalString()));
		Assert.Equal("9999", StringFormat.BigNumberFormat(9999));
		Assert.Equal("10K", StringFormat.BigNumberFormat(10000));
		// Digits are cut, not rounded: 123456 gives 123.4K, and 1000500 gives 1M.
		Assert.Equal("123.4K", StringFormat.BigNumberFormat(123456));
		Assert.Equal("12.50K", StringFormat.BigNumberFormat("12500"));
		Assert.Equal("1.234M", StringFormat.BigNumberFormat("1234567"));
		Assert.Equal("1M", StringFormat.BigNumberFormat("1000500"));
		// B is the largest unit, so 1234567890123 gives 1234B.
		Assert.Equal("1234B", StringFormat.BigNumberFormat("1234567890123"));
		Assert.Equal("-5", StringFormat.BigNumberFormat("-5"));
		Assert.Equal(string.Format("XYZ {0:0.00}", 12.5m), 12.5m.FormatCurrency("XYZ"));
		string dollars = 12.5m.FormatCurrency("usd");
		Assert.Contains("12", dollars);
		// A code the formatter knows is not printed as given.
		Assert.DoesNotContain("usd", dollars);
	}

	[Fact]
	public void StringToEnumParsesOrFallsBack()
	{
		Assert.Equal(Platform.iOS, "iOS".ToEnum<Platform>());
		// An empty or unknown name gives the fallback; without a fallback it throws
		// ArgumentException.
		Assert.Equal(Channel.AppStore, "".ToEnum(Channel.AppStore));
		Assert.Equal(Channel.AppStore, "Nowhere".ToEnum(Channel.AppStore));
		Assert.Throws<ArgumentException>(() => "Nowhere".ToEnum<Channel>());
	}

	[Fact]
	public void SequenceGivesSuccessiveIds()
	{
		uint first = SequenceGenerator.GetNextUintInSequence();
		Assert.Equal(first + 1, SequenceGenerator.GetNextUintInSequence());
	}

	[Fact]
	public void IPv6KeepsTheAddress()
	{
		string address;
		AddressFamily family;
		Assert.Equal("game.example&&ipv4", IPv6.GetIPv6("game.example"));
		IPv6.ResolveAddress("127.0.0.1", out address, out family);
		Assert.Equal("127.0.0.1", address);
		Assert.Equal(AddressFamily.InterNetwork, family);
	}

	[Fact]
	public void SdkEnablerFollowsDependenciesAndMakesMacros()
	{
		var a = new SdkDeps.Dep("kt-play");
		a.deps.Add("analytics");
		var b = new SdkDeps.Dep("analytics");
		b.deps.Add("core");
		b.deps.Add("kt-play");
		SdkDeps.instance.depDict = new Dictionary<string, SdkDeps.Dep> { { "x", a }, { "y", b } };
		// The entries are stored under x and y but read under the dep's name. Clearing the deps
		// that are read back leaves both, so the caller gets entries other than the stored ones.
		SdkDeps.instance.depDict["analytics"].deps.Clear();
		Assert.Equal(2, SdkDeps.instance.depDict["analytics"].deps.Count);

		SdkEnabler.instance.enabledSdks = new List<string> { "kt-play" };
		SdkEnabler.instance.KTAppKeyAndroid = "key";
		SdkEnabler.instance.useHelpshiftNotification = true;
		// kt-play pulls in analytics, and analytics pulls in core. The loop back to kt-play adds
		// nothing, and the order is the order found.
		Assert.Equal(new[] { "kt-play", "analytics", "core" }, SdkEnabler.instance.allEnabledSdks);
		Assert.Equal(new[] { "SDK_KT_PLAY", "SDK_ANALYTICS", "SDK_CORE" }, SdkEnabler.instance.allEnabledSdkMacros);

		var macros = SdkEnabler.instance.allVariableMacros;
		Assert.Equal("key", macros["SDK_KT_APP_KEY_ANDROID"]);
		// An unset key gives an empty string, and true gives "1".
		Assert.Equal("", macros["SDK_KT_APP_KEY_IOS"]);
		Assert.Equal("1", macros["SDK_USE_HELPSHIFT_NOTIFICATION"]);
		Assert.True(macros.ContainsKey("SDK_GCM_SENDER_ID"));
		Assert.False(macros.ContainsKey("SDK_ENABLED_SDKS"));
	}

	[Fact]
	public void FpsControllerFollowsTouches()
	{
		var controller = new FPSController();
		// A touch holds 30 fps, 60 frames without touches drop it to 12, and Stop brings back 30.
		controller.Start(1f, 30, 12);
		Input.touches = new[] { new Touch { fingerId = 1, phase = TouchPhase.Began } };
		EngineLoop.Frame(1f / 30f);
		Input.touches = new Touch[0];
		Assert.Equal(30, Application.targetFrameRate);
		Host.Frames(60);
		Assert.Equal(12, Application.targetFrameRate);
		controller.Stop();
		Assert.Equal(30, Application.targetFrameRate);
	}

	[Fact]
	public void BoundsCornersLooseAndArea()
	{
		var bounds = new Bounds(new Vector3(1, 2, 3), new Vector3(2, 4, 6));
		// Center (1,2,3) and size (2,4,6) give min (0,0,0) and max (2,4,6).
		var corners = bounds.GetBoundary();
		Assert.Equal(new Vector3(0, 0, 0), corners[0]);
		Assert.Equal(new Vector3(2, 0, 6), corners[2]);
		Assert.Equal(new Vector3(2, 4, 6), corners[6]);
		// Loose(0.5) widens each side by a quarter of the size, so (2,4,6) becomes (3,6,9). The XZ
		// area is 2 × 6 = 12.
		var loose = bounds.Loose(0.5f);
		Assert.Equal(new Vector3(-0.5f, -1, -1.5f), loose.min);
		Assert.Equal(new Vector3(2.5f, 5, 7.5f), loose.max);
		Assert.Equal(12f, bounds.GetProjectedAreaOnXZPlane());
	}

	[Fact]
	public void DlcDebugLogsWithItsTag()
	{
		// The mark is the log position, and Since gives the output after it.
		int mark = Host.mark;
		DlcDebug.Log("pack checked");
		DlcDebug.Assert(false, "pack missing");
		Assert.Contains("[DLC] pack checked", Host.Since(mark));
		Assert.Contains("Error: [DLC] pack missing", Host.Since(mark));
	}

	[Fact]
	public void ClientIdsAndPayloads()
	{
		var id = new ClientId("game", "1.2", Platform.iOS, Channel.AppStore);
		Assert.Equal("game:1.2:iOS:AppStore", id.ToString());
		var back = ClientId.FromString(id.ToString());
		Assert.Equal(("game", "1.2", Platform.iOS, Channel.AppStore), (back.pid, back.version, back.platform, back.channel));
		Assert.Equal(7, Federation.JsonFromPayload(Encoding.UTF8.GetBytes("{\"level\": 7}"))["level"].AsInt);
		// A payload that is not a JSON object gives null.
		Assert.Null(Federation.JsonFromPayload(Encoding.UTF8.GetBytes("[7]")));
	}
}
