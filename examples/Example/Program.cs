/*
 * Runs the framework end to end against a local backend server. It initialises the content packs
 * and waits for them, then downloads the mandatory packs and one on-demand pack. It loads assets
 * synchronously, asynchronously and as decrypted bytes, starts the federation services and sends
 * tracking events. Last, it runs debug menu items and prints any Text left on screen. Every wait
 * goes through Pump, so nothing advances unless frames are stepped.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;
using common;
using federation;

// Plays the host's part: starts the backend stand-in, sets the host values and pumps frames while
// it drives the framework as a game would.
class Program
{
	/// <summary>
	/// Steps the engine 1/30 s at a time until the condition holds, giving up after 1000 frames so
	/// that a wait which never ends still returns. The sleep lets real time pass between frames for
	/// the worker threads and the server.
	/// </summary>
	static void Pump(Func<bool> until)
	{
		for (int frame = 0; frame < 1000 && !until(); frame++)
		{
			EngineLoop.Frame(1f / 30f);
			Thread.Sleep(10);
		}
	}

	static void PumpFrames(int frames)
	{
		// The count is checked before it is decremented: with 30, the condition is false for 30,
		// 29, … 1 and true at 0, so Pump steps exactly 30 frames.
		Pump(() => frames-- <= 0);
	}

	static void Main()
	{
		string url = BackendServer.LoopbackUrl();
		using (BackendServer.Start(url, Path.Combine(AppContext.BaseDirectory, "dlc")))
		{
			Application.persistentDataPath = Directory.CreateTempSubdirectory("security-example").FullName;
			DlcConfig.version = "1.0";
			Config.eveUrl = new Uri(url);
			Config.failbackErrorUrl = new Uri(url);

			var dlc = DlcMgr.instance;
			// Hooks the manager into the framework's per-frame update event.
			CommonApplication.onAppUpdate += dlc.Update;
			dlc.notifyFilesUpdated += (bundle, files) => Console.WriteLine("files updated in " + bundle + ": " + string.Join(", ", files));
			dlc.Initialize(url + "dlc/", "7");
			Pump(() => dlc.isReady);
			Console.WriteLine("DLC ready, noUpdate " + dlc.noUpdate + ", matches server version " + dlc.matchServerVer);
			Console.WriteLine("mandatory packs: " + string.Join(", ", dlc.GetAllPacks(DlcIndex.Demand.Mandatory)));
			Console.WriteLine("on-demand packs: " + string.Join(", ", dlc.GetAllPacks(DlcIndex.Demand.OnDemand)));

			DlcDownloader.AsyncOperation op;
			Console.WriteLine("download mandatory packs: " + dlc.StartDownloadMandatory(out op));
			Pump(() => op.isDone);
			Console.WriteLine("mandatory packs: " + op.success + ", " + op.downloadedSize + " bytes");

			Console.WriteLine("download Maps_OnDemand.pack: " + dlc.StartDownload("Maps_OnDemand.pack", out op));
			long shown = -1;
			// Prints a line only when the downloaded size has changed since the last frame, so
			// each step of progress appears once.
			Pump(() => {
				if (op.downloadedSize != shown)
					Console.WriteLine("Maps_OnDemand.pack: " + (shown = op.downloadedSize) + " of " + op.size + " bytes");
				return op.isDone;
			});
			Console.WriteLine("Maps_OnDemand.pack: " + op.success + ", progress " + op.progress);

			Console.WriteLine("Load Maps/Forest: " + ((TextAsset)dlc.Load("Maps/Forest")).text);
			var request = dlc.LoadAsync("Avatar/Hero");
			Pump(() => request.isDone);
			Console.WriteLine("LoadAsync Avatar/Hero: " + ((TextAsset)request.asset).text);
			Console.WriteLine("LoadEncAsBytes bin/rules: " + Encoding.UTF8.GetString(dlc.LoadEncAsBytes("bin/rules")));

			Fed.instance.Init("example:1.0:Android:GooglePlay");
			Pump(() => Federation.instance.isInitialized);
			PumpFrames(30);
			var level = new JSONClass();
			level["level"] = new JSONData(3);
			Fed.instance.Tracking_Track("level_start", level);
			Fed.instance.Tracking_TrackValue("gold", 120);
			Fed.instance.Tracking_Critical("purchase", new JSONClass());
			Console.WriteLine("pause and resume");
			EngineLoop.Pause(true);
			EngineLoop.Pause(false);
			PumpFrames(30);

			// Each item is "group/name". KTPlay/Show runs once before KTPlay/Login and once after
			// it.
			foreach (var item in new[] { "Utils/Toast", "Utils/OrdinalStr", "KTPlay/Show", "KTPlay/Login", "KTPlay/Show" })
			{
				var names = item.Split('/');
				FloatingDebug.Run(names[0], names[1]);
			}
			// One more frame before the Text objects left by the items are looked up.
			EngineLoop.Frame(1f / 30f);
			foreach (var text in UnityEngine.Object.FindObjectsOfType<Text>())
				Console.WriteLine("toast on screen: " + text.text);
		}
	}
}
