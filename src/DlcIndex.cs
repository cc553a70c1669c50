/*
 * Tracks a downloadable-content index parsed from JSON and drives bundle downloads through a
 * per-call state machine in Update. While Idle, Update calls CheckIndexId. In UpdateIndexId it
 * waits until indexId is nonzero and then calls CheckIndex; subclasses implement both. SetIndex
 * builds the Index, marks files already on disk as downloaded, and moves to UpdateBundle or
 * NoUpdate. StartDownload queues single-bundle downloaders, which Update starts up to
 * maxBundleDownloadingCount, while StartDownloads starts a whole demand group at once. All
 * downloads share the downloaders dictionary, whose entries the UpdateProgress coroutines remove
 * once each operation finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using common;
using SimpleJSON;

public abstract class DlcIndex
{
		/// <summary>
		/// Update stops dequeuing once downloaders holds this many entries; demand-group
		/// downloaders count toward the limit because they share the dictionary.
		/// </summary>
		public static int maxBundleDownloadingCount = 2;
		/// <summary>
		/// Downloaded means no failure recorded; only the UpdateProgress coroutines overwrite it
		/// within this class, with any result other than Downloaded, and nothing here resets it.
		/// </summary>
		public DlcDownloader.Error lastDownloadError = DlcDownloader.Error.Downloaded;

		/// <summary>
		/// existBundleVersion is compared in SetIndex to skip rebuilding an unchanged index; the
		/// passed callback is subscribed to notifyFileUpdated, which downloaders and
		/// NotifyAllUpdatedFiles receive.
		/// </summary>
		public DlcIndex (string rootUrl, string downloadDir, string gameVersion, string serverVer, NotifyBundleFileUpdated notifyFileUpdated, int existIndexId = 0, int existBundleVersion = 0)
		{
				downloaders = new Dictionary<string, DlcBundleDownloader> ();
				this.rootUrl = rootUrl;
				this.downloadDir = downloadDir;
				this.gameVersion = gameVersion;
				this.serverVer = serverVer;
				this.existIndexId = existIndexId;
				this.existBundleVersion = existBundleVersion;
				this.notifyFileUpdated += notifyFileUpdated;
		}

		/// <summary>
		/// Update acts only on Idle, UpdateIndexId and UpdateBundle; UpdateIndex, NoUpdate and
		/// Error do nothing per call.
		/// </summary>
		protected enum State
		{
				Idle,
				UpdateIndexId,
				UpdateIndex,
				UpdateBundle,
				NoUpdate,

				Error
		}

		protected State state;

		protected void SetState (State s)
		{
				state = s;
		}

		protected enum Category
		{
				IndexId,
				Index,
				Bundle
		}

		/// <summary>
		/// Keyed by bundle name for StartDownload entries or by Demand.ToString() for
		/// StartDownloads groups, so one key can only be downloading once at a time.
		/// </summary>
		private Dictionary<string, DlcBundleDownloader> downloaders;

		protected string rootUrl;

		protected string downloadDir;

		protected string gameVersion;

		protected string serverVer;

		protected int existIndexId;

		protected int existBundleVersion;

		/// <summary>
		/// Zero means not yet known; Update stays in UpdateIndexId without calling CheckIndex until
		/// it becomes nonzero.
		/// </summary>
		public int indexId;

		/// <summary>
		/// For gameVersion "v1" this yields "dlc_index_v1_id".
		/// </summary>
		protected virtual string cIndexId {
				get {
						return cIndexPrefix + "id";
				}
		}

		protected virtual string cIndexPrefix {
				get {
						return "dlc_index_" + gameVersion + "_";
				}
		}

		/// <summary>
		/// For gameVersion "v1" and indexId 7 this is "dlc_index_v1_7", the one index file SetIndex
		/// keeps in downloadDir.
		/// </summary>
		protected virtual string cIndex {
				get {
						return cIndexPrefix + indexId;
				}
		}

		/// <summary>
		/// Called on every Update while the state is Idle, so it repeats until the state changes.
		/// </summary>
		protected abstract void CheckIndexId ();

		/// <summary>
		/// Called on every Update in UpdateIndexId once indexId is nonzero.
		/// </summary>
		protected abstract void CheckIndex ();

		/// <summary>
		/// Null until SetIndex parses a changed index; isReady and bundleVersion depend on that.
		/// </summary>
		public Index index {
				get;
				protected set;
		}

		protected event NotifyBundleFileUpdated notifyFileUpdated;

		public bool isReady {
				get {
						return index != null;
				}
		}

		public bool noUpdate {
				get {
						return state == State.NoUpdate;
				}
		}

		/// <summary>
		/// False when serverVer is null; otherwise true only if SetIndex kept a
		/// "Bin[serverVer]_Mandatory.pack" entry, since that is the only way a bundle ends up named
		/// Bin_Mandatory.pack. Reads index, so call it only once isReady is true.
		/// </summary>
		public bool matchServerVer {
				get {
						if (serverVer == null) {
								return false;
						}
						return index.bundles.ContainsKey ("Bin_Mandatory.pack");
				}
		}

		public int bundleVersion {
				get {
						return index != null ? index.version : 0;
				}
		}

		/// <summary>
		/// Returns a new list, empty when there is no index.
		/// </summary>
		public List<Bundle> GetBundles (Demand demand)
		{
				List<Bundle> list = new List<Bundle> ();
				if (index != null && index.bundles.Count > 0) {
						foreach (KeyValuePair<string, Bundle> pair in index.bundles) {
								if (pair.Value.demand == demand) {
										list.Add (pair.Value);
								}
						}
				}
				return list;
		}

		public Bundle GetBundleInfo (string name)
		{
				if (index != null && index.bundles.ContainsKey (name)) {
						return index.bundles [name];
				}
				return null;
		}

		/// <summary>
		/// The name is lowercased because SetIndex stores file names lowercased; returns the first
		/// match in current bundles whether or not it is downloaded, ignoring old bundles.
		/// </summary>
		public BundleFile GetBundleFileInfo (string name)
		{
				if (index != null) {
						name = name.ToLower ();
						foreach (Bundle bundle in index.bundles.Values) {
								foreach (BundleFile file in bundle.files.Values) {
										foreach (string fileName in file.names) {
												if (fileName == name) {
														return file;
												}
										}
								}
						}
				}
				return null;
		}

		/// <summary>
		/// Two passes: a downloaded file in the current bundles wins, and only then is a downloaded
		/// copy in a bundle's old version returned; null when neither has one.
		/// </summary>
		public BundleFile GetBundleFileToLoad (string name)
		{
				if (index != null) {
						name = name.ToLower ();
						foreach (Bundle bundle in index.bundles.Values) {
								foreach (BundleFile file in bundle.files.Values) {
										foreach (string fileName in file.names) {
												if (fileName == name && file.downloaded) {
														return file;
												}
										}
								}
						}
						foreach (Bundle bundle in index.bundles.Values) {
								if (bundle.old != null) {
										foreach (BundleFile file in bundle.old.files.Values) {
												foreach (string fileName in file.names) {
														if (fileName == name && file.downloaded) {
																return file;
														}
												}
										}
								}
						}
				}
				return null;
		}

		/// <summary>
		/// Needs a non-null index. Returns NotExist or Downloaded with a null op, OK with the
		/// existing op when the bundle is already running or queued, DiskError when refused for
		/// space, otherwise OK with the op of a newly queued downloader.
		/// </summary>
		public DlcDownloader.Error StartDownload (string name, out DlcDownloader.AsyncOperation op)
		{
				Bundle bundle;
				if (!this.index.bundles.TryGetValue (name, out bundle)) {
						op = null;
						return DlcDownloader.Error.NotExist;
				}
				if (bundle.downloaded) {
						op = null;
						return DlcDownloader.Error.Downloaded;
				}
				if (this.downloaders.ContainsKey (name)) {
						op = this.downloaders [name].op;
						return DlcDownloader.Error.OK;
				}
				// A bundle still waiting in the queue hands back the op of its queued downloader.
				foreach (DlcBundleDownloader queued in this.queuedDownloaders) {
						if (queued.op.name == name) {
								op = queued.op;
								return DlcDownloader.Error.OK;
						}
				}
				// The free-space probe runs only after a download has already failed with
				// DiskError; new downloads are then refused below kMinFreeSpace free.
				if (this.lastDownloadError == DlcDownloader.Error.DiskError && Utils.GetFreeSpace (this.downloadDir) < DlcMgr.kMinFreeSpace) {
						op = null;
						return DlcDownloader.Error.DiskError;
				}
				// The downloader is not started here; Update starts it later in the UpdateBundle
				// state, but its op can be polled at once.
				DlcBundleDownloader dlcBundleDownloader = new DlcBundleDownloader (bundle, this.rootUrl, this.downloadDir, this.notifyFileUpdated);
				op = dlcBundleDownloader.op;
				this.queuedDownloaders.Enqueue (dlcBundleDownloader);
				// The coroutine removes the entry under bundle.name, the same key Update uses when
				// it moves the downloader from the queue into downloaders.
				CommonApplication.StartCoroutine (UpdateProgress (op, bundle), null);
				return DlcDownloader.Error.OK;
		}

		/// <summary>
		/// Polls once per frame until the op finishes, records a non-Downloaded result in
		/// lastDownloadError, then drops the bundle's downloader entry.
		/// </summary>
		private IEnumerator UpdateProgress (DlcDownloader.AsyncOperation op, Bundle bundle)
		{
				while (!op.isDone) {
						yield return null;
				}
				if (op.success != DlcDownloader.Error.Downloaded) {
						this.lastDownloadError = op.success;
				}
				this.downloaders.Remove (bundle.name);
				yield break;
		}

		/// <summary>
		/// Only bundles of the demand that are not fully downloaded are fetched; with none left it
		/// returns OK and a null op. The group is keyed by the demand's name, for example
		/// "Mandatory".
		/// </summary>
		public DlcDownloader.Error StartDownloads (Demand demand, out DlcDownloader.AsyncOperation op)
		{
				List<Bundle> bundles = GetBundles (demand);
				List<Bundle> list = new List<Bundle> ();
				foreach (Bundle bundle in bundles) {
						if (!bundle.downloaded) {
								list.Add (bundle);
						}
				}
				if (list.Count == 0) {
						op = null;
						return DlcDownloader.Error.OK;
				}
				if (this.downloaders.ContainsKey (demand.ToString ())) {
						op = this.downloaders [demand.ToString ()].op;
						return DlcDownloader.Error.OK;
				}
				if (this.lastDownloadError == DlcDownloader.Error.DiskError && Utils.GetFreeSpace (this.downloadDir) < DlcMgr.kMinFreeSpace) {
						op = null;
						return DlcDownloader.Error.DiskError;
				}
				DlcBundleDownloader dlcBundleDownloader = new DlcBundleDownloader (demand.ToString (), list, this.rootUrl, this.downloadDir, this.notifyFileUpdated);
				// Unlike StartDownload, the group starts immediately instead of going through the
				// queue, though it still counts toward maxBundleDownloadingCount in Update.
				op = dlcBundleDownloader.Start ();
				this.downloaders.Add (demand.ToString (), dlcBundleDownloader);
				CommonApplication.StartCoroutine (UpdateProgress (op, list, demand.ToString ()), null);
				return DlcDownloader.Error.OK;
		}

		/// <summary>
		/// Same as the single-bundle overload, but removes the entry under the group name.
		/// </summary>
		private IEnumerator UpdateProgress (DlcDownloader.AsyncOperation op, List<Bundle> bundles, string name)
		{
				while (!op.isDone) {
						yield return null;
				}
				if (op.success != DlcDownloader.Error.Downloaded) {
						this.lastDownloadError = op.success;
				}
				this.downloaders.Remove (name);
				yield break;
		}

		/// <summary>
		/// Only running downloaders are stopped; queued ones stay queued, and entries are left for
		/// the UpdateProgress coroutines to remove.
		/// </summary>
		public void StopAllDownloads ()
		{
				foreach (KeyValuePair<string, DlcBundleDownloader> kvp in this.downloaders) {
						if (!kvp.Value.op.isDone) {
								kvp.Value.Stop ();
						}
				}
		}

		/// <summary>
		/// Filled by StartDownload and drained by Update while in UpdateBundle.
		/// </summary>
		private Queue<DlcBundleDownloader> queuedDownloaders = new Queue<DlcBundleDownloader> ();

		public virtual void Update ()
		{
				switch (this.state) {
				case State.Idle:
						this.CheckIndexId ();
						break;
				case State.UpdateIndexId:
						if (this.indexId != 0) {
								this.CheckIndex ();
						}
						break;
				case State.UpdateIndex:
						break;
				case State.UpdateBundle:
						// With a limit of 2, one active download and three queued, one is started
						// and the loop breaks with two still queued.
						while (this.queuedDownloaders.Count > 0) {
								if (this.downloaders.Count >= DlcIndex.maxBundleDownloadingCount) {
										break;
								}
								DlcBundleDownloader dlcBundleDownloader = this.queuedDownloaders.Dequeue ();
								// StartDownload queues a bundle once, so an entry whose op name is
								// already running is not started again.
								if (!this.downloaders.ContainsKey (dlcBundleDownloader.op.name)) {
										dlcBundleDownloader.Start ();
										this.downloaders.Add (dlcBundleDownloader.op.name, dlcBundleDownloader);
								}
						}
						// Every active downloader, single or group, is advanced once per Update
						// call.
						if (this.downloaders.Count > 0) {
								foreach (KeyValuePair<string, DlcBundleDownloader> keyValuePair in this.downloaders) {
										keyValuePair.Value.Update ();
								}
						}
						break;
				}
		}

		/// <summary>
		/// One file inside a bundle; offset and size locate it within the bundle, and names are
		/// stored lowercased.
		/// </summary>
		public class BundleFile
		{
				public string[] names;

				public string bundleName_;

				public string hash;

				public string[] hashes;

				public long size;

				public long offset;

				public Bundle parent;

				public string fullPath;

				public bool downloaded;

				/// <summary>
				/// Built from the first name and the name count, for example names "a.png" and
				/// "b.png" give "a.png[2]", then cached. It is the key in Bundle.files and part of
				/// the on-disk file name.
				/// </summary>
				public string name {
						get {
								if (string.IsNullOrEmpty (this.bundleName_)) {
										this.bundleName_ = this.names [0] + "[" + this.names.Length + "]";
								}
								return this.bundleName_;
						}
				}
		}

		public class Bundle
		{
				public string name;

				public int version;

				public string url;

				public Demand demand;

				public long size;

				public long downloadedSize;

				public Bundle old;

				public Dictionary<string, BundleFile> files = new Dictionary<string, BundleFile> ();

				/// <summary>
				/// For name "Pawns_OnDemand.pack" and version 3 this gives
				/// "dlc_bundle_Pawns_OnDemand.pack_3".
				/// </summary>
				public string dlName {
						get {
								return "dlc_bundle_" + this.name + "_" + this.version;
						}
				}

				/// <summary>
				/// Needs exact equality, and SetIndex adds the size of each file found on disk, so
				/// a bundle with size 0 counts as downloaded.
				/// </summary>
				public bool downloaded {
						get {
								return this.size == this.downloadedSize;
						}
				}
		}

		public enum Demand
		{
				Mandatory,
				OnDemand
		}

		public class Index
		{
				public int version;

				public Dictionary<string, Bundle> bundles;
		}

		/// <summary>
		/// NotifyAllUpdatedFiles passes null as the old file.
		/// </summary>
		public delegate void NotifyBundleFileUpdated (BundleFile newFile, BundleFile oldFile);

		/// <summary>
		/// Expects root[gameVersion] with bundle_version and bundles[platform] as a list of bundles
		/// with name, version, url, size, demand and files. A missing game version or a version
		/// equal to existBundleVersion gives NoUpdate without touching index.
		/// </summary>
		protected void SetIndex (string content)
		{
				try {
						JSONNode node = JSON.Parse (content);
						node = node [gameVersion];
						if (node == null) {
								SetState (State.NoUpdate);
						} else {
								int version = node ["bundle_version"].AsInt;
								if (version == existBundleVersion) {
										SetState (State.NoUpdate);
								} else {
										node = node ["bundles"] [BuildEnv.platform];
										Index index = new Index ();
										index.version = version;
										index.bundles = new Dictionary<string, Bundle> ();
										foreach (JSONNode bundleNode in node.Childs) {
												Bundle bundle = new Bundle ();
												bundle.name = bundleNode ["name"].Value;
												// A literal Bin_Mandatory.pack entry is dropped.
												// Bin[...] entries survive only for serverVer and
												// are renamed: with serverVer "42",
												// "Bin[42]_Mandatory.pack" becomes
												// "Bin_Mandatory.pack" while
												// "Bin[41]_Mandatory.pack" is skipped.
												if (bundle.name != "Bin_Mandatory.pack") {
														if (bundle.name.StartsWith ("Bin[")) {
																if (bundle.name != "Bin[" + this.serverVer + "]_Mandatory.pack") {
																		continue;
																}
																bundle.name = "Bin_Mandatory.pack";
														}
														// systemMemorySize is in megabytes; at 512 only
														// Pawns_low_OnDemand.pack is kept, at 1024 only
														// Pawns_OnDemand.pack.
														if (bundle.name != "Pawns_low_OnDemand.pack" || SystemInfo.systemMemorySize <= 600) {
																if (bundle.name != "Pawns_OnDemand.pack" || SystemInfo.systemMemorySize > 600) {
																		bundle.version = bundleNode ["version"].AsInt;
																		bundle.url = bundleNode ["url"].Value;
																		// Sizes and offsets are read with AsInt, so they
																		// stay within int range although the fields are
																		// long.
																		bundle.size = bundleNode ["size"].AsInt;
																		bundle.demand = (Demand)bundleNode ["demand"].AsInt;
																		bundle.downloadedSize = 0L;
																		foreach (JSONNode fileNode in bundleNode ["files"].Childs) {
																				BundleFile bundleFile = new BundleFile ();
																				JSONArray names = fileNode ["names"] as JSONArray;
																				bundleFile.names = new string[names.Count];
																				for (int i = 0; i < names.Count; i++) {
																						bundleFile.names [i] = names [i].Value.ToLower ();
																				}
																				bundleFile.hash = fileNode ["hash"].Value;
																				bundleFile.size = fileNode ["size"].AsInt;
																				bundleFile.offset = fileNode ["offset"].AsInt;
																				JSONArray hashes = fileNode ["hashes"] as JSONArray;
																				if (hashes != null) {
																						bundleFile.hashes = new string[hashes.Count];
																						for (int j = 0; j < bundleFile.hashes.Length; j++) {
																								bundleFile.hashes [j] = hashes [j].Value;
																						}
																				}
																				// Files named downloadDir/name_hash count as
																				// downloaded on existence alone, and their size is
																				// added toward the bundle's downloaded check.
																				string path = this.downloadDir + "/" + bundleFile.name + "_" + bundleFile.hash;
																				if (File.Exists (path)) {
																						bundleFile.fullPath = path;
																						bundleFile.downloaded = true;
																						bundle.downloadedSize += bundleFile.size;
																				} else {
																						bundleFile.downloaded = false;
																				}
																				bundleFile.parent = bundle;
																				// Dictionary.Add throws on a duplicate file name,
																				// and the duplicate bundle name at the next Add does
																				// too; either ends in the catch below.
																				bundle.files.Add (bundleFile.name, bundleFile);
																		}
																		index.bundles.Add (bundle.name, bundle);
																}
														}
												}
										}
										// Publishing the index makes isReady true, and
										// UpdateBundle lets Update start queued downloads.
										this.index = index;
										this.SetState (State.UpdateBundle);
										// Deletes other index files matching the prefix plus
										// digits, optionally with ".!dl", keeping cIndex: with
										// indexId 7, "dlc_index_v1_6" and "dlc_index_v1_8.!dl" go
										// and "dlc_index_v1_7" stays. Failed deletes are ignored.
										string[] files = Directory.GetFiles (this.downloadDir);
										foreach (string file in files) {
												string fileName = Path.GetFileName (file);
												Regex regex = new Regex (this.cIndexPrefix + "\\d+(\\.!dl)?");
												Match match = regex.Match (fileName);
												if (match.Success) {
														if (fileName != this.cIndex) {
																try {
																		File.Delete (file);
																} catch {
																}
														}
												}
										}
								}
						}
				} catch {
						// Any parse or build failure deletes the stored index file named by cIndex
						// and falls back to NoUpdate, leaving index unchanged.
						string path = this.downloadDir + "/" + this.cIndex;
						File.Delete (path);
						this.SetState (State.NoUpdate);
				}
		}

		/// <summary>
		/// Needs a non-null index; reports every downloaded file in current and old bundles to
		/// subscribers, each with a null old file.
		/// </summary>
		public void NotifyAllUpdatedFiles ()
		{
				foreach (Bundle bundle in this.index.bundles.Values) {
						foreach (KeyValuePair<string, BundleFile> kvp in bundle.files) {
								if (kvp.Value.downloaded) {
										this.notifyFileUpdated (kvp.Value, null);
								}
						}
						if (bundle.old != null) {
								foreach (KeyValuePair<string, BundleFile> kvp in bundle.old.files) {
										if (kvp.Value.downloaded) {
												this.notifyFileUpdated (kvp.Value, null);
										}
								}
						}
				}
		}
}
