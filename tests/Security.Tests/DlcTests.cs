using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using SimpleJSON;
using UnityEngine;
using common;
using Xunit;

public class DlcTests
{
	/// <summary>
	/// One frame at 30 frames per second, the step passed to EngineLoop.Frame.
	/// </summary>
	const float frame = 1f / 30f;

	/// <summary>
	/// The index stores CRC32 values as decimal strings, so hashes are compared as text.
	/// </summary>
	static string Crc(byte[] bytes, int offset, int count)
	{
		return new Crc32Calculator().CalculateBytesCrc(bytes, offset, count).ToString();
	}

	// Puts one bundle holding asset into pack (added if the index lacks it) and saves the web index
	// under indexId. Returns the bundle's bytes.
	static byte[] SetPack(string dir, int indexId, string pack, int version, string name, string asset, byte[] data)
	{
		// The archive leaves the stream open and writes its directory when disposed, so the bytes
		// are taken only after the using block ends.
		var stream = new MemoryStream();
		using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
		using (var entry = zip.CreateEntry("assets/dlc/1.0/" + asset, CompressionLevel.NoCompression).Open())
			entry.Write(data, 0, data.Length);
		byte[] bytes = stream.ToArray();
		File.WriteAllBytes(Path.Combine(dir, "packs", pack), bytes);

		var file = new JSONClass();
		var names = new JSONArray();
		names.Add(name);
		file["names"] = names;
		file["hash"] = Crc(bytes, 0, bytes.Length);
		var hashes = new JSONArray();
		// One CRC per kChunkSize slice, the last one shorter: 1.5 chunks of data give two hashes,
		// the second over the remaining bytes.
		for (int i = 0; i < bytes.Length; i += DlcConfig.kChunkSize)
			hashes.Add(Crc(bytes, i, Math.Min(DlcConfig.kChunkSize, bytes.Length - i)));
		file["hashes"] = hashes;
		file["size"] = new JSONData(bytes.Length);
		// The bundle holds this one file, starting at byte 0.
		file["offset"] = new JSONData(0);
		var files = new JSONArray();
		files.Add(file);

		string idFile = Path.Combine(dir, "dlc_index_1.0_id");
		// The current index is the one named by the id file.
		var index = JSON.Parse(File.ReadAllText(Path.Combine(dir, "dlc_index_1.0_" + File.ReadAllText(idFile))));
		index["1.0"]["bundle_version"] = new JSONData(indexId);
		var bundles = (JSONArray)index["1.0"]["bundles"]["Android"];
		var bundle = bundles.FirstOrDefault(b => b["name"].Value == pack);
		// A pack the index lacks is added as on-demand, fetched from packs/ under the content
		// folder.
		if (bundle == null)
		{
			bundle = new JSONClass();
			bundle["name"] = pack;
			bundle["demand"] = new JSONData((int)DlcIndex.Demand.OnDemand);
			bundle["url"] = "packs/" + pack;
			bundles.Add(bundle);
		}
		bundle["version"] = new JSONData(version);
		bundle["size"] = new JSONData(bytes.Length);
		bundle["files"] = files;
		// The index file is written before the id that names it, so the id never points at a file
		// not yet there.
		File.WriteAllText(Path.Combine(dir, "dlc_index_1.0_" + indexId), index.ToString());
		File.WriteAllText(idFile, indexId.ToString());
		return bytes;
	}

	static string Text(UnityEngine.Object asset)
	{
		return ((TextAsset)asset).text;
	}

	/// <summary>
	/// Fails the test unless every mandatory pack downloads.
	/// </summary>
	static DlcMgr StartWithMandatory()
	{
		var dlc = Host.StartDlc();
		DlcDownloader.AsyncOperation op;
		Assert.Equal(DlcDownloader.Error.OK, dlc.StartDownloadMandatory(out op));
		Assert.True(Host.Pump(() => op.isDone));
		Assert.Equal(DlcDownloader.Error.Downloaded, op.success);
		return dlc;
	}

	[Fact]
	public void ChecksForContentAndSavesTheMixedIndex()
	{
		string device = Directory.CreateTempSubdirectory("security-device").FullName;
		// A file the index does not list; starting must delete it.
		string stray = Path.Combine(device, "DLC", "old", "stray[1]_1");
		Directory.CreateDirectory(Path.GetDirectoryName(stray));
		File.WriteAllText(stray, "unused");

		var dlc = Host.StartDlc(null, device);
		Assert.False(dlc.noUpdate);
		Assert.True(dlc.matchServerVer);
		Assert.Equal("1", File.ReadAllText(Path.Combine(device, "DLC", "dlc_index_mixed_id")));
		Assert.Contains("Bin_Mandatory.pack", File.ReadAllText(Path.Combine(device, "DLC", "dlc_index_mixed_1")));
		Assert.True(Host.Pump(() => !File.Exists(stray)));
	}

	[Fact]
	public void NoServerLeavesNothingToDownload()
	{
		// Nothing listens on this address, so the index check fails with a network error.
		var dlc = Host.StartDlc(BackendServer.LoopbackUrl() + "dlc/");
		DlcDownloader.AsyncOperation op;
		Assert.True(dlc.noUpdate);
		Assert.Equal(DlcDownloader.Error.NetError, dlc.lastDownloadError);
		Assert.Equal(DlcDownloader.Error.NotExist, dlc.StartDownload("Maps_OnDemand.pack", out op));
		Assert.Equal(DlcDownloader.Error.NotExist, dlc.StartDownloadMandatory(out op));
		Assert.Empty(dlc.GetAllPacks(DlcIndex.Demand.Mandatory));

		// A server that answers before the retries run out is found by a scheduled restart.
		string later = BackendServer.LoopbackUrl();
		dlc.Initialize(later + "dlc/sample/", "7");
		dlc.Restart();
		EngineLoop.Frame(frame);
		// Waits for the first attempt to fail, so the server is up only for a retry.
		Assert.True(Host.Pump(() => dlc.lastDownloadError == DlcDownloader.Error.NetError));
		using (BackendServer.Start(later, Host.dlcRoot))
			Assert.True(Host.Pump(() => dlc.isReady));
		Assert.True(dlc.matchServerVer);
	}

	[Fact]
	public void SecondStartKeepsDownloadedOldVersions()
	{
		string dir = Host.Content("update");
		string device = Directory.CreateTempSubdirectory("security-device").FullName;
		var dlc = Host.StartDlc(Host.url + "dlc/update/", device);
		Assert.Equal(DlcDownloader.Error.Downloaded, Host.Download("Base_Mandatory.pack").success);

		// Index 2 raises Base_Mandatory.pack to version 2 with new content.
		SetPack(dir, 2, "Base_Mandatory.pack", 2, "Avatar/Hero", "avatar/hero.txt", Encoding.UTF8.GetBytes("Hero, second edition"));
		// Nested a level below the packs' folders, so the cleanup reaches it after their files.
		string stray = Path.Combine(device, "DLC", "old", "stray", "stray[1]_1");
		Directory.CreateDirectory(Path.GetDirectoryName(stray));
		File.WriteAllText(stray, "unused");
		Host.StartDlc(Host.url + "dlc/update/", device);
		Assert.True(Host.Pump(() => !File.Exists(stray)));
		// The new version is not downloaded yet, but the old one still loads.
		Assert.False(dlc.GetBundleInfo("Base_Mandatory.pack").downloaded);
		Assert.Equal("Hero: a knight of the example content", Text(dlc.Load("Avatar/Hero")));

		Assert.Equal(DlcDownloader.Error.Downloaded, Host.Download("Base_Mandatory.pack").success);
		Assert.Equal("Hero, second edition", Text(dlc.Load("Avatar/Hero")));
		Assert.Contains("\"version\":2", File.ReadAllText(Path.Combine(device, "DLC", "dlc_index_mixed_2")));
	}

	[Fact]
	public void LooksUpContentOnceReady()
	{
		var dlc = DlcMgr.instance;
		DlcDownloader.AsyncOperation op;
		dlc.Restart();
		// Until restarted content is checked, lookups find nothing and downloads report NotReady.
		Assert.Empty(dlc.GetAllPacks(DlcIndex.Demand.OnDemand));
		Assert.Null(dlc.GetBundleInfo("Maps_OnDemand.pack"));
		Assert.Equal(DlcDownloader.Error.NotReady, dlc.StartDownload("Maps_OnDemand.pack", out op));

		Host.StartDlc();
		Assert.Equal(new[] { "Base_Mandatory.pack", "Bin_Mandatory.pack" }, dlc.GetAllPacks(DlcIndex.Demand.Mandatory));
		Assert.Equal(new[] { "Maps_OnDemand.pack" }, dlc.GetAllPacks(DlcIndex.Demand.OnDemand));
		Assert.NotNull(dlc.GetBundleInfo("Fonts_OnDemand.pack"));
		// Asset names match regardless of case.
		Assert.Equal("Base_Mandatory.pack", dlc.GetBundleFileInfo("AVATAR/hero").parent.name);
		Assert.Null(dlc.GetBundleFileInfo("Avatar/Nobody"));
	}

	[Fact]
	public void DownloadsOnePack()
	{
		var dlc = Host.StartDlc();
		var updates = new List<string>();
		DlcMgr.NotifyFilesUpdated notify = (bundle, files) => updates.Add(bundle + ":" + string.Join(",", files));
		dlc.notifyFilesUpdated += notify;
		DlcDownloader.AsyncOperation op, again;
		Assert.Equal(DlcDownloader.Error.OK, dlc.StartDownload("Maps_OnDemand.pack", out op));
		// A second request for a pack already downloading also succeeds, and the files are
		// reported updated once.
		Assert.Equal(DlcDownloader.Error.OK, dlc.StartDownload("Maps_OnDemand.pack", out again));
		Assert.True(Host.Pump(() => op.isDone && again.isDone));
		dlc.notifyFilesUpdated -= notify;

		Assert.Equal(DlcDownloader.Error.Downloaded, op.success);
		Assert.Equal(1f, op.progress);
		Assert.Equal(new[] { "Maps_OnDemand.pack:maps/forest" }, updates);
		// A pack already on the device answers Downloaded instead of starting again.
		Assert.Equal(DlcDownloader.Error.Downloaded, dlc.StartDownload("Maps_OnDemand.pack", out op));
		Assert.Equal(DlcDownloader.Error.NotExist, dlc.StartDownload("Nowhere_OnDemand.pack", out op));
	}

	[Fact]
	public void DownloadChecksCrcsAndResumesVerifiedChunks()
	{
		string dir = Host.Content("faulty");
		var index = JSON.Parse(File.ReadAllText(Path.Combine(dir, "dlc_index_1.0_1")));
		var maps = index["1.0"]["bundles"]["Android"].Childs.First(b => b["name"].Value == "Maps_OnDemand.pack");
		// A hash no download can match, so Maps_OnDemand.pack fails its check.
		maps["files"][0]["hash"] = "1";
		File.WriteAllText(Path.Combine(dir, "dlc_index_1.0_1"), index.ToString());
		// One and a half chunks, so the pack has a full chunk and a partial one.
		var data = new byte[DlcConfig.kChunkSize * 3 / 2];
		new Random(7).NextBytes(data);
		byte[] bytes = SetPack(dir, 1, "Big_OnDemand.pack", 1, "Big/Data", "big/data.bin", data);

		string device = Directory.CreateTempSubdirectory("security-device").FullName;
		// A partial download left on the device, marked by the .!dl suffix.
		string partial = Path.Combine(device, "DLC", "big", "data[1]_" + Crc(bytes, 0, bytes.Length) + ".!dl");
		Directory.CreateDirectory(Path.GetDirectoryName(partial));
		// The first chunk is right, the next 100 bytes are right and the last 100 are zeros, so
		// only the first chunk verifies and the resumed request starts at kChunkSize.
		File.WriteAllBytes(partial, bytes.Take(DlcConfig.kChunkSize + 100).Concat(new byte[100]).ToArray());

		Host.StartDlc(Host.url + "dlc/faulty/", device);
		Assert.Equal(DlcDownloader.Error.NetError, Host.Download("Maps_OnDemand.pack").success);
		// Host.Since(mark) returns only the log written after this point.
		int mark = Host.mark;
		Assert.Equal(DlcDownloader.Error.Downloaded, Host.Download("Big_OnDemand.pack").success);
		Assert.Contains("Big_OnDemand.pack bytes=" + DlcConfig.kChunkSize + "-", Host.Since(mark));
		Assert.Equal(bytes, File.ReadAllBytes(partial.Replace(".!dl", "")));
	}

	[Fact]
	public void DownloadsTheMandatoryPacks()
	{
		var dlc = Host.StartDlc();
		DlcDownloader.AsyncOperation op, again;
		Assert.Equal(DlcDownloader.Error.OK, dlc.StartDownloadMandatory(out op));
		Assert.Equal(DlcDownloader.Error.OK, dlc.StartDownloadMandatory(out again));
		// Asking again while mandatory packs download returns the same operation.
		Assert.Same(op, again);
		Assert.True(Host.Pump(() => op.isDone));
		Assert.Equal(DlcDownloader.Error.Downloaded, op.success);
		Assert.True(dlc.GetBundleInfo("Base_Mandatory.pack").downloaded);
		Assert.True(dlc.GetBundleInfo("Bin_Mandatory.pack").downloaded);
		Assert.False(dlc.GetBundleInfo("Maps_OnDemand.pack").downloaded);
		Assert.Equal(DlcDownloader.Error.OK, dlc.StartDownloadMandatory(out op));
		// With every mandatory pack downloaded there is nothing to run, so no operation is
		// returned.
		Assert.Null(op);
	}

	[Fact]
	public void LoadsAssetsFromDownloadedPacks()
	{
		var dlc = StartWithMandatory();
		Assert.Equal("Hero: a knight of the example content", Text(dlc.Load("Avatar/Hero")));
		Assert.Equal("Title screen text", dlc.Load<TextAsset>("ui/TITLE").text);
		Assert.Single(dlc.LoadAll<TextAsset>("Avatar/Hero"));
		var request = dlc.LoadAsync("UI/Title");
		Assert.True(Host.Pump(() => request.isDone));
		Assert.Equal("Title screen text", Text(request.asset));

		// The maps pack is not downloaded, and bin/rules is read only through LoadEncAsBytes.
		Assert.Null(dlc.Load("Maps/Forest"));
		Assert.Null(dlc.Load("bin/rules"));
		foreach (var path in new[] { "bin/rules", "Maps/Forest" })
		{
			request = dlc.LoadAsync(path);
			// A load that cannot succeed completes at once with no asset.
			Assert.True(request.isDone);
			Assert.Null(request.asset);
		}
	}

	[Fact]
	public void ReadsDataFiles()
	{
		var dlc = StartWithMandatory();
		Assert.Equal("{\"maxLevel\": 30, \"startGold\": 100}", Encoding.UTF8.GetString(dlc.LoadEncAsBytes("bin/rules")));
		Assert.Null(dlc.LoadEncAsBytes("bin/nothing"));
	}

	[Fact]
	public void UnloadKeepsBundlesWithLoadsInFlight()
	{
		var dlc = StartWithMandatory();
		// Only bundles opened from the DLC folder under persistentDataPath count.
		Func<string[]> loaded = () => AssetBundle.GetAllLoadedAssetBundles()
			.Where(b => b.name.StartsWith(Application.persistentDataPath)).Select(b => Path.GetFileName(b.name)).ToArray();
		dlc.Load("UI/Title");
		var request = dlc.LoadAsync("Avatar/Hero");
		// One frame lets the async load open its bundle.
		EngineLoop.Frame(frame);
		Assert.Equal(2, loaded().Length);

		// Unloading without force keeps only the bundle a load is still using.
		dlc.UnloadAssets(false);
		Assert.StartsWith("hero[1]_", Assert.Single(loaded()));
		Assert.True(Host.Pump(() => request.isDone));
		Assert.Equal("Hero: a knight of the example content", Text(request.asset));

		dlc.UnloadAssets(true);
		Assert.Empty(loaded());

		// A bundle that fails to load is still being created when all is unloaded; a new load follows.
		File.WriteAllText(dlc.GetBundleFileInfo("UI/Title").fullPath, "not a bundle");
		dlc.LoadAsync("UI/Title");
		dlc.UnloadAssets(true);
		request = dlc.LoadAsync("Avatar/Hero");
		Assert.True(Host.Pump(() => request.isDone));
	}

	[Fact]
	public void RestartStopsDownloadsAndChecksAgain()
	{
		var dlc = Host.StartDlc();
		DlcDownloader.AsyncOperation op;
		Assert.Equal(DlcDownloader.Error.OK, dlc.StartDownload("Maps_OnDemand.pack", out op));
		// One frame so the download is under way before the restart.
		EngineLoop.Frame(frame);
		int mark = Host.mark;
		dlc.Restart();
		// Restart cancels the download at once, before any further frame.
		Assert.True(op.isDone);
		Assert.Equal(DlcDownloader.Error.Cancel, op.success);
		Assert.False(dlc.isReady);

		Assert.True(Host.Pump(() => dlc.isReady));
		// Readiness after a restart comes from fetching the index id again.
		Assert.Contains("GET /dlc/sample/dlc_index_1.0_id", Host.Since(mark));
		Assert.Equal(DlcDownloader.Error.Downloaded, Host.Download("Maps_OnDemand.pack").success);
	}
}
