/*
 * Keeps a local index of downloadable bundles on disk, built by merging indexes from other
 * DlcIndex instances, and saves it as JSON plus an id file in the download directory. CheckIndexId
 * and CheckIndex only read those local files. MixIndex folds in another index; a bundle that was
 * already downloaded and has a new version keeps the old one in `old`. When the new version
 * reports a file update, FileUpdated drops `old` and saves again. CleanUnusedFiles deletes, on a
 * background task, any file that neither the current nor a kept old bundle refers to.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using SimpleJSON;
using common;

public class DlcMixedIndex : DlcIndex
{
	public DlcMixedIndex(string rootUrl, string downloadDir, string gameVersion, string serverVer, NotifyBundleFileUpdated notifyFileUpdated)
		: base(rootUrl, downloadDir, gameVersion, serverVer, notifyFileUpdated, 0, 0)
	{
		// The caller's callback is kept and FileUpdated appended, so both run on each file
		// update.
		this.notifyFileUpdated += FileUpdated;
	}

	protected override string cIndexPrefix
	{
		get
		{
			return "dlc_index_mixed_";
		}
	}

	protected override void CheckIndexId()
	{
		string path = downloadDir + "/" + cIndexId;
		if (File.Exists(path))
		{
			string s = File.ReadAllText(path);
			try
			{
				// A missing file or text that is not an integer ends in NoUpdate, because the
				// empty catch lets control fall through; for example "12" gives indexId 12 and
				// UpdateIndexId.
				indexId = int.Parse(s);
				SetState(State.UpdateIndexId);
				return;
			}
			catch
			{
			}
		}
		SetState(State.NoUpdate);
	}

	protected override void CheckIndex()
	{
		string path = downloadDir + "/" + cIndex;
		if (File.Exists(path))
		{
			SetIndex(File.ReadAllText(path));
		}
		else
		{
			// NoUpdate here means there is no saved index, which MixIndex treats as nothing to
			// merge into.
			SetState(State.NoUpdate);
		}
	}

	public void MixIndex(DlcIndex dlcIndex)
	{
		Index newIndex = dlcIndex.index;
		// With no local index, the incoming index is taken whole, saved, and state moves to
		// UpdateBundle; otherwise bundles are merged one by one and state is left as it is.
		if (state == State.NoUpdate)
		{
			indexId = dlcIndex.indexId;
			this.index = newIndex;
			SaveIndex();
			SetState(State.UpdateBundle);
			return;
		}
		Dictionary<string, Bundle> bundles = this.index.bundles;
		foreach (KeyValuePair<string, Bundle> bundle in newIndex.bundles)
		{
			if (bundles.ContainsKey(bundle.Key))
			{
				Bundle oldBundle = bundles[bundle.Key];
				// Only a changed version replaces an entry. A matching version keeps the existing
				// object and its downloaded flag. Bundles missing from newIndex stay in the index.
				if (bundle.Value.version != oldBundle.version)
				{
					if (oldBundle.downloaded)
					{
						// The downloaded previous version is chained so that SaveIndex keeps
						// writing it and IsFileInIndex keeps its files until the new version is
						// downloaded.
						bundle.Value.old = oldBundle;
						bundles[bundle.Key] = bundle.Value;
					}
					else
					{
						bundles[bundle.Key] = bundle.Value;
					}
				}
			}
			else
			{
				bundles.Add(bundle.Key, bundle.Value);
			}
		}
		this.index.version = newIndex.version;
		indexId = dlcIndex.indexId;
		SaveIndex();
	}

	private void FileUpdated(BundleFile newFile, BundleFile oldFile)
	{
		// Runs through notifyFileUpdated. Once the replacing bundle is downloaded, its old version
		// is dropped, so its files no longer count as in use.
		if (newFile.parent.old != null && newFile.parent.downloaded)
		{
			newFile.parent.old = null;
			SaveIndex();
		}
	}

	private void SaveIndex()
	{
		JSONClass root = new JSONClass();
		JSONClass versionNode = new JSONClass();
		JSONArray bundleArray = new JSONArray();
		foreach (KeyValuePair<string, Bundle> bundle in index.bundles)
		{
			Bundle value = bundle.Value;
			if (value.old != null)
			{
				// While an old version is kept, the saved file records that downloaded version
				// rather than the pending one.
				value = value.old;
			}
			JSONClass bundleNode = new JSONClass();
			bundleNode.Add("name", new JSONData(value.name));
			bundleNode.Add("version", new JSONData(value.version));
			bundleNode.Add("url", new JSONData(value.url));
			bundleNode.Add("size", new JSONData((int)value.size));
			bundleNode.Add("demand", new JSONData((int)value.demand));
			JSONArray fileArray = new JSONArray();
			foreach (KeyValuePair<string, BundleFile> file in value.files)
			{
				JSONClass fileNode = new JSONClass();
				JSONArray nameArray = new JSONArray();
				foreach (string name in file.Value.names)
				{
					nameArray.Add(new JSONData(name));
				}
				fileNode.Add("names", nameArray);
				fileNode.Add("hash", new JSONData(file.Value.hash));
				if (file.Value.hashes != null)
				{
					JSONArray hashArray = new JSONArray();
					foreach (string hash in file.Value.hashes)
					{
						hashArray.Add(hash);
					}
					fileNode.Add("hashes", hashArray);
				}
				fileNode.Add("size", new JSONData((int)file.Value.size));
				fileNode.Add("offset", new JSONData((int)file.Value.offset));
				fileArray.Add(fileNode);
			}
			bundleNode.Add("files", fileArray);
			bundleArray.Add(bundleNode);
		}
		versionNode.Add("bundle_version", new JSONData(index.version));
		JSONClass platformNode = new JSONClass();
		// The resulting layout is { gameVersion: { bundle_version, bundles: { platform: [bundles]
		// } } }.
		platformNode.Add(BuildEnv.platform, bundleArray);
		versionNode.Add("bundles", platformNode);
		root[gameVersion] = versionNode;
		try
		{
			StringBuilder sb = new StringBuilder();
			root.ToString(ref sb);
			string path = downloadDir + "/" + cIndex;
			// Each file is written to a ".!dl" copy first and then moved over the target, so a
			// failed write leaves the previous file in place. The index is written before its id.
			File.WriteAllText(path + ".!dl", sb.ToString());
			if (File.Exists(path))
			{
				File.Delete(path);
			}
			File.Move(path + ".!dl", path);
			path = downloadDir + "/" + cIndexId;
			File.WriteAllText(path + ".!dl", string.Empty + indexId);
			if (File.Exists(path))
			{
				File.Delete(path);
			}
			File.Move(path + ".!dl", path);
		}
		catch
		{
			// Any failure while writing records DiskError and resets state to NoUpdate.
			lastDownloadError = DlcDownloader.Error.DiskError;
			SetState(State.NoUpdate);
		}
	}

	public void CleanUnusedFiles()
	{
		// The directory scan and the deletes run on a task rather than on the caller.
		CommonApplication.PerformTaskAsync(delegate
		{
			CleanUnusedFiles_();
		}, null, null);
	}

	private void CleanUnusedFiles_()
	{
		string[] files = Directory.GetFiles(downloadDir, "*", SearchOption.AllDirectories);
		foreach (string path in files)
		{
			string fileName = Path.GetFileName(path);
			// Files whose names start with "dlc_index_" are never deleted, nor are files the index
			// refers to. A failed delete is ignored.
			if (fileName.StartsWith("dlc_index_") || IsFileInIndex(path))
			{
				continue;
			}
			try
			{
				File.Delete(path);
			}
			catch
			{
			}
			// Pauses 200 ms after each delete attempt, so 50 deletions take at least 10 seconds.
			Thread.Sleep(200);
		}
	}

	private bool IsFileInIndex(string fullpath)
	{
		// Matches on the file name only: the last path segment of name + "_" + hash, or that name
		// plus ".!dl" for a partial download. For example, name "x/y" with hash "h1" matches
		// "y_h1".
		string fileName = Path.GetFileName(fullpath);
		foreach (KeyValuePair<string, Bundle> bundle in index.bundles)
		{
			foreach (KeyValuePair<string, BundleFile> file in bundle.Value.files)
			{
				string bundleFileName = Path.GetFileName(file.Value.name + "_" + file.Value.hash);
				if (fileName == bundleFileName || fileName == bundleFileName + ".!dl")
				{
					return true;
				}
			}
			// The files of a kept old version also count as in use.
			if (bundle.Value.old != null)
			{
				foreach (KeyValuePair<string, BundleFile> file in bundle.Value.old.files)
				{
					string bundleFileName = Path.GetFileName(file.Value.name + "_" + file.Value.hash);
					if (fileName == bundleFileName || fileName == bundleFileName + ".!dl")
					{
						return true;
					}
				}
			}
		}
		return false;
	}
}
