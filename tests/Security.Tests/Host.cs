using System;
using System.IO;
using System.Threading;
using UnityEngine;
using common;
using federation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The host's part for the tests: one backend stand-in, the console kept to be read, and frames.
static class Host
{
	static readonly StringWriter log = new StringWriter();
	public static readonly string url = BackendServer.LoopbackUrl();
	public static readonly string dlcRoot = Directory.CreateTempSubdirectory("security-dlc").FullName;
	public static readonly string fedDir = Directory.CreateTempSubdirectory("security-fed").FullName;
	static IDisposable server;

	static Host()
	{
		Console.SetOut(log);
		server = BackendServer.Start(url, dlcRoot);
		DlcConfig.version = "1.0";
		Config.eveUrl = new Uri(url);
		Config.failbackErrorUrl = new Uri(url);
		CommonApplication.onAppUpdate += DlcMgr.instance.Update;
	}

	public static int mark
	{
		get { lock (Console.Out) return log.GetStringBuilder().Length; }
	}

	public static string Since(int mark)
	{
		lock (Console.Out) return log.ToString().Substring(mark);
	}

	public static bool Pump(Func<bool> until, int frames = 3000)
	{
		for (int i = 0; i < frames && !until(); i++)
		{
			EngineLoop.Frame(1f / 30f);
			Thread.Sleep(1);
		}
		return until();
	}

	public static void Frames(int frames)
	{
		Pump(() => false, frames);
	}

	// A copy of the sample content, served under dlc/<name>/.
	public static string Content(string name)
	{
		string dir = Path.Combine(dlcRoot, name);
		if (Directory.Exists(dir))
			return dir;
		foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "dlc"), "*", SearchOption.AllDirectories))
		{
			string to = Path.Combine(dir, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "dlc"), file));
			Directory.CreateDirectory(Path.GetDirectoryName(to));
			File.Copy(file, to);
		}
		return dir;
	}

	// Starts the DLC manager on a device (a fresh one by default) against the sample content, or
	// rootUrl, and waits until it is ready.
	public static DlcMgr StartDlc(string rootUrl = null, string device = null)
	{
		Application.persistentDataPath = device ?? Directory.CreateTempSubdirectory("security-device").FullName;
		Content("sample");
		DlcMgr.instance.Initialize(rootUrl ?? url + "dlc/sample/", "7");
		DlcMgr.instance.Restart();
		Assert.True(Pump(() => DlcMgr.instance.isReady));
		return DlcMgr.instance;
	}

	public static DlcDownloader.AsyncOperation Download(string pack)
	{
		DlcDownloader.AsyncOperation op;
		Assert.Equal(DlcDownloader.Error.OK, DlcMgr.instance.StartDownload(pack, out op));
		Assert.True(Pump(() => op.isDone));
		return op;
	}
}
