/*
 * Downloads every file not yet downloaded in one bundle, or in several bundles merged into a
 * single synthetic bundle, each through its own DlcHttpDownloader. StartDownload queues the files
 * as pending, and each Downloading tick from the base Update starts at most one new file while
 * under the concurrency cap, then ticks every active HTTP downloader. A coroutine per file sums
 * per-file byte counts into position, marks the file downloaded and raises notifyFileUpdated with
 * the file's old counterpart, or records the failure. Once both queues are empty, the state
 * becomes Success or the recorded error.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using common;

public class DlcBundleDownloader : DlcDownloader
{
	/// <summary>
	/// One file at a time for a single bundle; the merged-bundle constructor allows eight.
	/// </summary>
	const int MAX_DOWNLOADING = 1;

	List<DlcIndex.BundleFile> downloadingFiles = new List<DlcIndex.BundleFile>();
	List<DlcIndex.BundleFile> pendingFiles = new List<DlcIndex.BundleFile>();
	List<DlcIndex.BundleFile> failedFiles = new List<DlcIndex.BundleFile>();

	DlcIndex.Bundle bundle;
	string rootUrl;
	Dictionary<string, DlcHttpDownloader> downloaders = new Dictionary<string, DlcHttpDownloader>();
	Dictionary<string, long> downloadingProgress = new Dictionary<string, long>();
	Error error;

	int maxDownloadingCount = MAX_DOWNLOADING;

	public DlcBundleDownloader(DlcIndex.Bundle bundle, string rootUrl, string toDir, DlcIndex.NotifyBundleFileUpdated notifyFileUpdated)
		: base (bundle.name, toDir, bundle.size - bundle.downloadedSize)
	{
		maxDownloadingCount = MAX_DOWNLOADING;

		this.bundle = bundle;
		this.rootUrl = rootUrl;
		this.notifyFileUpdated = notifyFileUpdated;
	}

	public DlcBundleDownloader(string name, List<DlcIndex.Bundle> bundles, string rootUrl, string toDir, DlcIndex.NotifyBundleFileUpdated notifyFileUpdated)
		: base (name, toDir)
	{
		maxDownloadingCount = MAX_DOWNLOADING * 8;
		this.rootUrl = rootUrl;
		this.notifyFileUpdated = notifyFileUpdated;

		// Builds a synthetic bundle of the remaining files; file names must be unique across all
		// given bundles, since Dictionary.Add throws on a duplicate key.
		bundle = new DlcIndex.Bundle();
		foreach (var b in bundles)
		{
			foreach (var file in b.files.Values)
			{
				if (!file.downloaded)
				{
					bundle.files.Add(file.name, file);
					bundle.size += file.size;
				}
			}
		}

		totalSize = bundle.size;
	}

	event DlcIndex.NotifyBundleFileUpdated notifyFileUpdated;

	protected override void StartDownload()
	{
		foreach (var file in bundle.files.Values)
		{
			if (!file.downloaded)
			{
				downloadingProgress.Add(file.name, 0);
				pendingFiles.Add(file);
			}
		}
	}

	protected override void Downloading()
	{
		// Only one file is started per tick, so reaching the cap takes several Update calls.
		if (downloadingFiles.Count < maxDownloadingCount && pendingFiles.Count > 0)
		{
			var file = pendingFiles[0];
			pendingFiles.RemoveAt(0);
			downloadingFiles.Add(file);

			// A file named "a/b.bin" with hash "123" lands at toDir/a/b.bin_123, keeping several
			// versions of a file apart.
			var toDir = this.toDir + "/" + Path.GetDirectoryName(file.name);
			var toName = Path.GetFileName(file.name) + "_" + file.hash;
			uint[] hashes = null;
			if (file.hashes != null)
			{
				hashes = new uint[file.hashes.Length];
				for (int i = 0; i < hashes.Length; ++i)
				{
					hashes[i] = Convert.ToUInt32(file.hashes[i]);
				}
			}

			// Passes the parent bundle's URL with the file's offset and size, so each file is
			// fetched as a span of its bundle.
			var downloader = new DlcHttpDownloader(rootUrl + file.parent.url, file.name, toDir, toName,
				file.offset, file.size, false, Convert.ToUInt32(file.hash), hashes);
			downloaders.Add(file.name, downloader);

			var op = downloader.Start();
			CommonApplication.StartCoroutine(UpdateProgress(op, file, toDir, toName));
		}
		else if (pendingFiles.Count == 0 && downloadingFiles.Count == 0)
		{
			if (failedFiles.Count > 0)
			{
				if (error == Error.DiskError)
				{
					SetState(State.DiskError);
				}
				else if (error == Error.NetError)
				{
					SetState(State.NetError);
				}
				else if (error == Error.Cancel)
				{
					SetState(State.Cancel);
				}
			}
			else
			{
				position = totalSize;
				SetState(State.Success);
			}
		}

		// HTTP downloaders advance only here, so each file's coroutine sees progress only while
		// this downloader is updated.
		foreach (var downloader in downloaders)
		{
			downloader.Value.Update();
		}
	}

	IEnumerator UpdateProgress(AsyncOperation op, DlcIndex.BundleFile file, string toDir, string toName)
	{
		var checkOp = new Action(()=> {
			// Position is the sum of every file's latest count, e.g. files at 300 and 500 bytes
			// give 800.
			if (downloadingProgress[file.name] != op.downloadedSize)
			{
				downloadingProgress[file.name] = op.downloadedSize;

				long downloadedSize = 0;
				foreach (var i in downloadingProgress.Values)
				{
					downloadedSize += i;
				}

				position = downloadedSize;
			}
		});

		while (op.isDone == false)
		{
			checkOp();
			yield return null;
		}

		// One more check after completion records the final byte count.
		checkOp();

		if (op.success == Error.Downloaded)
		{
			downloadingFiles.Remove(file);
			downloaders.Remove(file.name);

			file.fullPath = toDir + "/" + toName;
			file.downloaded = true;

			// When the file's parent is this bundle, its size is added once, not twice.
			file.parent.downloadedSize += file.size;
			if (file.parent.name != bundle.name)
			{
				bundle.downloadedSize += file.size;
			}

			DlcIndex.BundleFile oldFile = null;
			if (file.parent.old != null && file.parent.old.files.ContainsKey(file.name))
			{
				oldFile = file.parent.old.files[file.name];
			}

			notifyFileUpdated(file, oldFile);
		}
		else
		{
			downloadingFiles.Remove(file);
			downloaders.Remove(file.name);
			failedFiles.Add(file);

			// A disk error is sticky; any other error is replaced by the latest failure's result.
			error = error == Error.DiskError ? error : op.success;
		}
	}

	protected override void EndDownload()
	{
		// Stopping and ticking each remaining HTTP downloader lets it run its own end step and
		// reach End.
		if (state == State.Cancel)
		{
			if (downloaders.Count > 0)
			{
				foreach (var d in downloaders)
				{
					d.Value.Stop();
					d.Value.Update();
				}
			}
		}
	}
}
