/*
 * Exercises toasts and debug menu items by reading the Text and Image objects in the scene while
 * Host drives frames. The first toast must fade in and then leave the scene, while the one shown
 * with true is still there after 100 more frames.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using common;
using Xunit;

public class UiTests
{
	static string[] Texts()
	{
		return Object.FindObjectsOfType<Text>().Select(text => text.text).ToArray();
	}

	static Image Toasted(string msg)
	{
		// Single fails the test when no toast, or more than one, carries the message.
		return Object.FindObjectsOfType<Image>().Single(image => image.GetComponentInChildren<Text>().text == msg);
	}

	[Fact]
	public void ToastFadesInShowsAndGoes()
	{
		Toast.Show("saved");
		Toast.Show("kept", true);
		var saved = Toasted("saved");
		Assert.True(Host.Pump(() => saved.color.a >= 0.9f));
		Assert.True(Host.Pump(() => !Texts().Contains("saved")));
		Assert.Empty(Object.FindObjectsOfType<Image>().Where(image => image == saved));

		Host.Frames(100);
		var kept = Toasted("kept");
		Assert.True(kept.color.a >= 0.9f);
		// Unity defers Destroy to the frame's end, so one frame runs before checking.
		Object.Destroy(kept.transform.parent.gameObject);
		EngineLoop.Frame(1f / 30f);
		Assert.DoesNotContain("kept", Texts());
	}

	[Fact]
	public void DebugItemsShowTheirToasts()
	{
		var items = new[] {
			new[] { "Utils", "Toast", "test toast" },
			new[] { "Utils", "OrdinalStr", "1st, 2nd, 3rd, 11th, 22nd, 112th" },
			new[] { "Utils", "WebviewOpen", "webview return Error:http" },
			new[] { "KTPlay", "Show", "Wait login." },
			new[] { "KTPlay", "Interstitial", "id test03, False" },
			new[] { "KTPlay", "Login", "Login with acc01" },
			new[] { "KTPlay", "Login2", "Login with acc02" },
		};
		foreach (var item in items)
		{
			Assert.True(FloatingDebug.Run(item[0], item[1]));
			// StartsWith allows text after the expected prefix.
			Assert.Contains(Texts(), text => text.StartsWith(item[2]));
		}
		// Running Show again must add no new text.
		int shown = Texts().Length;
		Assert.True(FloatingDebug.Run("KTPlay", "Show"));
		Assert.Equal(shown, Texts().Length);
		Assert.False(FloatingDebug.Run("Utils", "Nothing"));
	}
}
