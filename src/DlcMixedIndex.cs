using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using SimpleJSON;
using common;

/// <summary>
/// Merges a fetched index into the locally saved one. A bundle's previous downloaded version is
/// kept until its replacement is downloaded.
/// </summary>
public class DlcMixedIndex : DlcIndex
{
	public DlcMixedIndex(string rootUrl, string downloadDir, string gameVersion, string serverVer, NotifyBundleFileUpdated notifyFileUpdated)
		: base(rootUrl, downloadDir, gameVersion, serverVer, notifyFileUpdated, 0, 0)
	{
		// Combine keeps the caller's callback and appends FileUpdated, so both run on each file
		// update.
		this.notifyFileUpdated = (NotifyBundleFileUpdated)Delegate.Combine(this.notifyFileUpdated, new NotifyBundleFileUpdated(FileUpdated));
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
			// A missing file or a non-numeric id both end in NoUpdate.
			try
			{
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
			SetState(State.NoUpdate);
		}
	}

	public void MixIndex(DlcIndex dlcIndex)
	{
		int num = dlcIndex.indexId;
		Index index = dlcIndex.index;
		// With nothing saved locally, the fetched index is taken over whole.
		if (state == State.NoUpdate)
		{
			indexId = num;
			this.index = index;
			SaveIndex();
			SetState(State.UpdateBundle);
			return;
		}
		Dictionary<string, Bundle> bundles = this.index.bundles;
		foreach (KeyValuePair<string, Bundle> bundle in index.bundles)
		{
			if (bundles.ContainsKey(bundle.Key))
			{
				Bundle bundle2 = bundles[bundle.Key];
				if (bundle.Value.version != bundle2.version)
				{
					// A downloaded previous version is kept in old, so it stays usable and its
					// files survive cleanup. A previous version that was never downloaded is
					// simply replaced.
					if (bundle2.downloaded)
					{
						bundle.Value.old = bundle2;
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
		// Bundles missing from the fetched index stay in the local one. Only the version and id
		// come from the fetched index.
		this.index.version = index.version;
		indexId = num;
		SaveIndex();
	}

	private void FileUpdated(BundleFile newFile, BundleFile oldFile)
	{
		// Once the new version is downloaded, the old one is dropped and the index saved, so the
		// saved copy then lists the new version.
		if (newFile.parent.old != null && newFile.parent.downloaded)
		{
			newFile.parent.old = null;
			SaveIndex();
		}
	}

	private void SaveIndex()
	{
		JSONClass jSONClass = new JSONClass();
		JSONClass jSONClass2 = new JSONClass();
		JSONArray jSONArray = new JSONArray();
		foreach (KeyValuePair<string, Bundle> bundle in index.bundles)
		{
			Bundle value = bundle.Value;
			// While a replacement is pending, the old version is written, so the saved index names
			// only bundles already on disk.
			if (value.old != null)
			{
				value = value.old;
			}
			JSONClass jSONClass3 = new JSONClass();
			jSONClass3.Add("name", new JSONData(value.name));
			jSONClass3.Add("version", new JSONData(value.version));
			jSONClass3.Add("url", new JSONData(value.url));
			jSONClass3.Add("size", new JSONData((int)value.size));
			jSONClass3.Add("demand", new JSONData((int)value.demand));
			JSONArray jSONArray2 = new JSONArray();
			foreach (KeyValuePair<string, BundleFile> file2 in value.files)
			{
				JSONClass jSONClass4 = new JSONClass();
				JSONArray jSONArray3 = new JSONArray();
				foreach (string name in file2.Value.names)
				{
					jSONArray3.Add(new JSONData(name));
				}
				jSONClass4.Add("names", jSONArray3);
				jSONClass4.Add("hash", new JSONData(file2.Value.hash));
				if (file2.Value.hashes != null)
				{
					JSONArray jSONArray4 = new JSONArray();
					string[] hashes = file2.Value.hashes;
					foreach (string aNode in hashes)
					{
						jSONArray4.Add(aNode);
					}
					jSONClass4.Add("hashes", jSONArray4);
				}
				jSONClass4.Add("size", new JSONData((int)file2.Value.size));
				jSONClass4.Add("offset", new JSONData((int)file2.Value.offset));
				jSONArray2.Add(jSONClass4);
			}
			jSONClass3.Add("files", jSONArray2);
			jSONArray.Add(jSONClass3);
		}
		jSONClass2.Add("bundle_version", new JSONData(index.version));
		JSONClass jSONClass5 = new JSONClass();
		jSONClass5.Add(BuildEnv.platform, jSONArray);
		jSONClass2.Add("bundles", jSONClass5);
		jSONClass[gameVersion] = jSONClass2;
		try
		{
			StringBuilder sb = new StringBuilder();
			jSONClass.ToString(ref sb);
			string text = sb.ToString();
			string text2 = downloadDir + "/" + cIndex;
			// Each file is written to ".!dl" first and then moved over the target, so an
			// interrupted write leaves the previous file in place. The index is written before its
			// id.
			File.WriteAllText(text2 + ".!dl", text);
			if (File.Exists(text2))
			{
				File.Delete(text2);
			}
			File.Move(text2 + ".!dl", text2);
			text2 = downloadDir + "/" + cIndexId;
			File.WriteAllText(text2 + ".!dl", string.Empty + indexId);
			if (File.Exists(text2))
			{
				File.Delete(text2);
			}
			File.Move(text2 + ".!dl", text2);
		}
		catch
		{
			// Any write failure marks a disk error and stops updating.
			lastDownloadError = DlcDownloader.Error.DiskError;
			SetState(State.NoUpdate);
		}
	}

	public void CleanUnusedFiles()
	{
		CommonApplication.PerformTaskAsync(delegate
		{
			CleanUnusedFiles_();
		}, null, null);
	}

	private void CleanUnusedFiles_()
	{
		string[] files = Directory.GetFiles(downloadDir, "*", SearchOption.AllDirectories);
		foreach (string text in files)
		{
			string fileName = Path.GetFileName(text);
			// Index files are always kept, as are files of current or old bundle versions,
			// including partial ".!dl" downloads.
			if (fileName.StartsWith("dlc_index_") || IsFileInIndex(text))
			{
				continue;
			}
			try
			{
				File.Delete(text);
			}
			catch
			{
			}
			// Deletions are paced at one per 200 ms on the background task.
			Thread.Sleep(200);
		}
	}

	private bool IsFileInIndex(string fullpath)
	{
		string fileName = Path.GetFileName(fullpath);
		foreach (KeyValuePair<string, Bundle> bundle in index.bundles)
		{
			foreach (KeyValuePair<string, BundleFile> file in bundle.Value.files)
			{
				string fileName2 = Path.GetFileName(file.Value.name + "_" + file.Value.hash);
				if (fileName == fileName2 || fileName == fileName2 + ".!dl")
				{
					return true;
				}
			}
			if (bundle.Value.old != null)
			{
				foreach (KeyValuePair<string, BundleFile> file2 in bundle.Value.old.files)
				{
					string fileName3 = Path.GetFileName(file2.Value.name + "_" + file2.Value.hash);
					if (fileName == fileName3 || fileName == fileName3 + ".!dl")
					{
						return true;
					}
				}
			}
		}
		return false;
	}
}
