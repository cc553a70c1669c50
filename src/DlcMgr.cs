/*
 * Manages downloadable content: it picks a DLC folder on disk, then drives a per-frame state
 * machine that builds a mixed index, folds a web index and then a bin index into it, and finally
 * serves download requests and asset loads from the downloaded bundles. Initialize must run first,
 * and Update must then be called every frame; until the machine reaches Downloading or Stop,
 * queries return null and downloads return NotReady. Bundles opened by the sync loaders, the async
 * loader, the file-updated callback and UnloadAssets are shared through three dictionaries keyed
 * by bundle path or bundle. Failures other than disk errors are retried with doubling delays
 * before the machine stops.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using common;

public class DlcMgr : InstanceTemplate<DlcMgr> {

	/// <summary>
	/// Normal order is Restart, MixedIndexCheck, WebIndexCheck, BinIndexCheck, Downloading; any
	/// check failure goes to Error, which either schedules a new Restart or ends in Stop.
	/// </summary>
	private enum State {
		Restart,
		MixedIndexCheck,
		WebIndexCheck,
		BinIndexCheck,

		Downloading,
		Error,
		Stop
	}

	public delegate void NotifyFilesUpdated(string bundle, string[] files);

	public event NotifyFilesUpdated notifyFilesUpdated;

	/// <summary>
	/// Once the doubled retry delay grows past this, Error gives up and moves to Stop.
	/// </summary>
	const int kMaxWaitSecondsRestart = 16;
	/// <summary>
	/// FindOneDownloadDir prefers the first disk with at least this much free space.
	/// </summary>
	public const int kMedFreeSpace = 50 * 1024 * 1024;	// 50M
	public const int kMinFreeSpace = 5 * 1024 * 1024;	// 5M

	string rootUrl;
	string downloadDir;
	string serverVer;

	DlcMixedIndex mixedIndex;
	DlcWebIndex webIndex;
	DlcBinIndex binIndex;
	/// <summary>
	/// Points at mixedIndex only after the bin check succeeds; it is null before then and again
	/// after Restart.
	/// </summary>
	DlcIndex indexInUse;

	State state;
	/// <summary>
	/// Set while a ScheduleRestart coroutine is pending, so Error starts only one per failure; the
	/// Restart state clears it.
	/// </summary>
	bool waitToRestart;
	/// <summary>
	/// Doubles after each scheduled restart: waits of 2, 4, 8 and 16 seconds are tried, then 32
	/// exceeds the cap and the next Error stops with NetError.
	/// </summary>
	int waitSecondsRestart = 2;

	/// <summary>
	/// Downloaded is the no-error value; a failing index copies its own error in here.
	/// </summary>
	public DlcDownloader.Error lastDownloadError = DlcDownloader.Error.Downloaded;

	public bool isReady
	{
		get { return (state == State.Downloading || state == State.Stop); }
	}

	// it's ready but there is nothing to download from server
	// StartDownload and StartDownloadMandatory always return not-exist
	public bool noUpdate
	{
		// Stop also counts as no update, so after Stop isReady is true but every query returns
		// null or NotExist.
		get { return (indexInUse == null || !indexInUse.matchServerVer || state == State.Stop); }
	}

	public bool matchServerVer
	{
		// When noUpdate is false, indexInUse.matchServerVer must already be true, so this is true
		// exactly when isReady holds and noUpdate does not.
		get {
			if (!isReady || noUpdate)
				return false;
			return indexInUse.matchServerVer;
		}
	}

	void SetState(State s)
	{
		state = s;
	}

	public bool  isInitilize
	{
		// Update does nothing until this holds; Initialize appends a slash, so a one-character URL
		// such as "a" becomes "a/" and still fails the length test.
		get { return (!string.IsNullOrEmpty(rootUrl) && rootUrl.Length > 2); }
	}

	/// <summary>
	/// The download folder is chosen and created before the URL is stored; a null rootUrl throws at
	/// EndsWith.
	/// </summary>
	public void Initialize(string rootUrl, string serverVer)
	{
		SetDownloadDir();

		this.serverVer = serverVer;

		this.rootUrl = rootUrl;
		if (!this.rootUrl.EndsWith("/"))
			this.rootUrl += "/";
	}

	public static string GetAvailableDownloadDir()
	{
		// Returns the first disk path whose DLC subfolder already exists, or an empty string when
		// none does.
		List<string> paths = Utils.GetAvailableDiskPaths();

		foreach (var tmpPath in paths) {
			if (Directory.Exists(tmpPath + "/DLC")) {
				return (tmpPath + "/DLC");
			}
		}

		return string.Empty;
	}

	static string FindOneDownloadDir()
	{
		// try to find a disk who satisfy directory preconditions firstly
		// otherwise return the first one of available
		List<string> paths = Utils.GetAvailableDiskPaths();

		foreach (var tmpPath in paths) {
			if (Utils.GetFreeSpace(tmpPath) >= kMedFreeSpace) {
				return (tmpPath + "/DLC");
			}
		}

		// With no disk reaching kMedFreeSpace, the first listed path is used; an empty list makes
		// the index throw.
		return (paths[0] + "/DLC");
	}

	void SetDownloadDir()
	{
		// try to find DLC path if there is some DLC aready in disk
		downloadDir = GetAvailableDownloadDir();
		if (string.IsNullOrEmpty(downloadDir)) {
			downloadDir = FindOneDownloadDir();
		}

		// A newly chosen folder is created here so later index checks can write into it.
		if (!Directory.Exists(downloadDir)) {
			Directory.CreateDirectory(downloadDir);
		}
	}

	/// <summary>
	/// Waits until the manager is ready, then starts one bundle download and yields until its
	/// operation finishes; it ends early on noUpdate, on an error, or on a null operation.
	/// </summary>
	IEnumerator TestDownload(string bundle)
	{
		while (!isReady)
			yield return null;

		if (noUpdate)
			yield break;

		DlcDownloader.AsyncOperation op;
		var err = StartDownload(bundle, out op);
		if (err == DlcDownloader.Error.OK) {
			if (op == null)
				yield break;
			while (!op.isDone) {
				yield return null;
			}
		}
	}

	public DlcIndex.Bundle GetBundleInfo(string name)
	{
		if (isReady && !noUpdate)
			return indexInUse.GetBundleInfo(name);
		return null;
	}

	public DlcIndex.BundleFile GetBundleFileInfo(string name)
	{
		if (isReady && !noUpdate)
			return indexInUse.GetBundleFileInfo(name);
		return null;
	}

	// used to load asset from DLC disk
	public DlcIndex.BundleFile GetBundleFileToLoad(string name)
	{
		if (isReady && !noUpdate)
			return indexInUse.GetBundleFileToLoad(name);
		return null;
	}

	public DlcDownloader.Error StartDownloadMandatory(out DlcDownloader.AsyncOperation op)
	{
		if (!isReady) {
			op = null;
			return DlcDownloader.Error.NotReady;
		}

		if (noUpdate) {
			op = null;
			return DlcDownloader.Error.NotExist;
		}

		return indexInUse.StartDownloads(DlcIndex.Demand.Mandatory, out op);
	}

	// return all packs under demand
	public string[] GetAllPacks(DlcIndex.Demand demand)
	{
		if (!isReady || noUpdate) {
			return new string[0];
		}

		var allBundles = indexInUse.GetBundles(demand);

		// The font pack is left out of the returned list even when it matches the demand.
		var tmpBundle = indexInUse.GetBundleInfo("Fonts_OnDemand.pack");
		if (allBundles.Contains(tmpBundle))
			allBundles.Remove(tmpBundle);

		string[] allPacks = new string[allBundles.Count];
		for (int i = 0; i < allPacks.Length; i++) {
			allPacks[i] = allBundles[i].name;
		}
		return allPacks;
	}

	public DlcDownloader.Error StartDownload(string bundleName, out DlcDownloader.AsyncOperation op)
	{
		if (!isReady) {
			op = null;
			return DlcDownloader.Error.NotReady;
		}

		if (noUpdate) {
			op = null;
			return DlcDownloader.Error.NotExist;
		}

		return (indexInUse.StartDownload(bundleName, out op));
	}

	/// <summary>
	/// Handed to every index as its file-updated callback: it unloads the cached bundle of the
	/// replaced file, keeping objects already loaded from it, then raises notifyFilesUpdated with
	/// the bundle name and its file names.
	/// </summary>
	void DlcBundleFileUpdated(DlcIndex.BundleFile newFile, DlcIndex.BundleFile oldFile)
	{
		if (oldFile != null && loadedBundles.ContainsKey(oldFile.fullPath)) {
			loadedBundles[oldFile.fullPath].Unload(false);
			loadedBundles.Remove(oldFile.fullPath);
		}

		if (notifyFilesUpdated != null) {
			notifyFilesUpdated(newFile.parent.name, newFile.names);
		}
	}

	public void Update()
	{
		if (!isInitilize)
			return;

        // Each call advances the machine by at most one state.
        switch (state)
        {
        case State.Restart:
            {
                lastDownloadError = DlcDownloader.Error.Downloaded;
                waitToRestart = false;
                // A fresh mixed index is built on every restart, and the old web index is dropped.
                mixedIndex = new DlcMixedIndex(rootUrl, downloadDir, DlcConfig.version, serverVer, DlcBundleFileUpdated);
                webIndex = null;

                SetState(State.MixedIndexCheck);
            }
            break;

        case State.MixedIndexCheck:
            {
                mixedIndex.Update();

                // Both outcomes of the mixed check lead on to the web check.
                if (mixedIndex.noUpdate)
                {
                    webIndex = new DlcWebIndex(rootUrl, downloadDir, DlcConfig.version, serverVer, DlcBundleFileUpdated);
                    SetState(State.WebIndexCheck);
                }
                else if (mixedIndex.isReady)
                {
                    webIndex = new DlcWebIndex(rootUrl, downloadDir, DlcConfig.version, serverVer, DlcBundleFileUpdated);
                    SetState(State.WebIndexCheck);
                }
            }
            break;

        case State.WebIndexCheck:
            {
                webIndex.Update();

                if (webIndex.noUpdate)
                {
                    lastDownloadError = webIndex.lastDownloadError;
                    SetState(State.Error);
                }
                else if (webIndex.isReady)
                {
                    // MixIndex reports through mixedIndex.lastDownloadError; anything other than
                    // Downloaded is treated as failure.
                    mixedIndex.MixIndex(webIndex);
                    if (mixedIndex.lastDownloadError != DlcDownloader.Error.Downloaded)
                    {
                        lastDownloadError = mixedIndex.lastDownloadError;
                        SetState(State.Error);
                        break;
                    }

                    // The bin index is built from webIndex.indexId, so this must run before
                    // webIndex is released.
                    binIndex = new DlcBinIndex(rootUrl, downloadDir, DlcConfig.version, serverVer, DlcBundleFileUpdated, webIndex.indexId);
                    SetState(State.BinIndexCheck);

                    // free now, no longer use
                    webIndex = null;
                }
            }
            break;

        case State.BinIndexCheck:
            {
                binIndex.Update();

                if (binIndex.noUpdate)
                {
                    lastDownloadError = binIndex.lastDownloadError;
                    SetState(State.Error);
                }
                else if (binIndex.isReady)
                {
                    mixedIndex.MixIndex(binIndex);

                    if (mixedIndex.lastDownloadError != DlcDownloader.Error.Downloaded)
                    {
                        lastDownloadError = mixedIndex.lastDownloadError;
                        SetState(State.Error);
                        break;
                    }

                    // remove unused files
                    mixedIndex.CleanUnusedFiles();

                    // After these two lines isReady is true, and noUpdate becomes false if the
                    // mixed index matches the server version.
                    SetState(State.Downloading);
                    indexInUse = mixedIndex;

                    // Listeners are notified only once indexInUse is set, so callbacks that query
                    // the manager already see the new index.
                    indexInUse.NotifyAllUpdatedFiles();

                    // free now, no longer use
                    binIndex = null;
                }
            }
            break;

        case State.Downloading:
            {
                // An index that does not match the server version is never updated.
                if (noUpdate)
                    break;
                indexInUse.Update();
            }
            break;

        case State.Error:
            {

                // Disk errors stop at once with no retry.
                if (lastDownloadError == DlcDownloader.Error.DiskError)
                {
                    SetState(State.Stop);
                }
                else if (waitSecondsRestart > kMaxWaitSecondsRestart)
                {
                    lastDownloadError = DlcDownloader.Error.NetError;
                    SetState(State.Stop);
                }
                else if (!waitToRestart)
                {
                    CommonApplication.StartCoroutine(ScheduleRestart(waitSecondsRestart), null);
                    waitToRestart = true;
                }
            }
            break;

        case State.Stop:
            {
            }
            break;
        }

	}

    /// <summary>
    /// After the delay it moves Error back to Restart and doubles the next delay while it is still
    /// within the cap.
    /// </summary>
    IEnumerator ScheduleRestart(int seconds)
    {
        if (seconds > 0)
        {
            yield return new WaitForSeconds(seconds);
        }

        // A Restart called meanwhile has already started the checks again.
        if (state == State.Error)
            SetState(State.Restart);
        if (waitSecondsRestart <= kMaxWaitSecondsRestart)
        {
            waitSecondsRestart *= 2;
        }
    }

    /// <summary>
    /// Stops every download and runs one last Update on the old index before dropping it, then
    /// resets the retry delay so the next Update rebuilds all indexes.
    /// </summary>
    public void Restart()
    {
        if (indexInUse != null)
        {
            indexInUse.StopAllDownloads();
            indexInUse.Update();
            indexInUse = null;
        }

        waitSecondsRestart = 2;
		SetState(State.Restart);
    }

	// use to replace resource.Load from DLC
	IEnumerator LoadAsync_(string path)
	{
		DlcAssetBundleRequest dabr = null;
		// A missing file leaves an empty request that reports done at once with a null asset.
		var file = GetBundleFileToLoad(path);
		string bundleKey = string.Empty;

		if (file != null) {
			bundleKey = file.fullPath;

			AssetBundle assetBundle = null;
			// load from cache firstly
			if (loadedBundles.TryGetValue(bundleKey, out assetBundle)) {
				dabr = new DlcAssetBundleRequest();
				dabr.assetBundle_ = assetBundle;
			}
			else if (!bundleLoadingRequests.TryGetValue(bundleKey, out dabr)) {
				// The first loader of a file starts the async create and registers it, so later
				// callers share that same create request.
				dabr = new DlcAssetBundleRequest();
				dabr.abcr = AssetBundle.LoadFromFileAsync(file.fullPath);
				bundleLoadingRequests.Add(bundleKey, dabr);
			} else {
				// A later caller gets its own request wrapping the shared create, so it can hold
				// its own asset request.
				dabr = new DlcAssetBundleRequest() { abcr = dabr.abcr };
			}
		} else {
			dabr = new DlcAssetBundleRequest();
		}

		// caller of LoadAsync_ use dabr to wait operation finish
		yield return dabr;

		// wait ab create finished
		while (!dabr.isAssetBundleCreateDone)
			yield return null;

		// The first waiter to finish removes the entry; removing a key that is already gone does
		// nothing.
		bundleLoadingRequests.Remove(bundleKey);
		if (dabr.assetBundle != null) {

			if (!loadedBundles.ContainsKey(bundleKey))
				loadedBundles.Add(bundleKey, dabr.assetBundle);

			string pathToLoad = null;
			var names = dabr.assetBundle.GetAllAssetNames();
			// For path Avatar/Abc and version X this gives assets/dlc/X/avatar/abc, which matches
			// a bundle name such as assets/dlc/X/avatar/abc.prefab; with no match, no asset
			// request is made.
			string lowerPath = "assets/dlc/" + DlcConfig.version + "/" + path.ToLower();// we use lower path when pack dlc
			foreach (string name in names) {
				pathToLoad = lowerPath + Path.GetExtension(name);
				if (pathToLoad == name)
					break;
				pathToLoad = null;
			}

			if (!string.IsNullOrEmpty(pathToLoad)) {
				dabr.abr = dabr.assetBundle.LoadAssetAsync(pathToLoad);

				// add to memory for unload all
				List<AssetBundleRequest> loadingAssets = null;
				// Pending asset requests are tracked per bundle so UnloadAssets(false) skips
				// bundles that still have loads in flight.
				if (!loadingAssetBundleRequest.TryGetValue(dabr.assetBundle, out loadingAssets)) {
					loadingAssets = new List<AssetBundleRequest>();
					loadingAssetBundleRequest.Add(dabr.assetBundle, loadingAssets);
				}
				loadingAssets.Add(dabr.abr);

				// call dlc.LoadAsync will automatically wait abr done
				while (!dabr.abr.isDone)
					yield return null;

				// here is empty, we use abr to do nothing but wait load finish
				loadingAssets.Remove(dabr.abr);
				// The empty list is dropped so the bundle no longer counts as busy.
				if (loadingAssets.Count == 0) {
					loadingAssetBundleRequest.Remove(dabr.assetBundle);
				}
			}
		}
	}

	// cache data for quick query
	Dictionary<string, AssetBundle> loadedBundles = new Dictionary<string, AssetBundle>();
	/// <summary>
	/// Holds the first request of each async bundle create still running, keyed by full path; the
	/// sync loader backs off while an entry exists.
	/// </summary>
	Dictionary<string, DlcAssetBundleRequest> bundleLoadingRequests = new Dictionary<string, DlcAssetBundleRequest>();
	Dictionary<AssetBundle, List<AssetBundleRequest>> loadingAssetBundleRequest = new Dictionary<AssetBundle, List<AssetBundleRequest>>();

	public DlcAssetBundleRequest LoadAsync(string path)
	{
		// Paths under bin/ get an empty request that is already done.
		if (path.StartsWith("bin/")) {
			return (new DlcAssetBundleRequest());
		}

		// The first MoveNext runs the routine synchronously up to its first yield, so the cache
		// lookup and any async create start here and the yielded request can be returned;
		// CommonApplication then continues the same iterator.
		var routine = LoadAsync_(path);
		routine.MoveNext();
		var abr = routine.Current as DlcAssetBundleRequest;
		CommonApplication.StartCoroutine(routine, null);

		return abr;
	}

	// use to replace resource.Load from DLC
	public UnityEngine.Object Load(string path)
	{
		// Returns null for bin/ paths, when not ready, when the bundle is still loading
		// asynchronously, or when no asset name matches.
		if (path.StartsWith("bin/")) {
			return null;
		}

		AssetBundle assetBundle;
		string pathToLoad;
		if (TryLoadAssetBundle(path, out assetBundle, out pathToLoad)) {
			return assetBundle.LoadAsset(pathToLoad);
		}

		return null;
	}

	public T Load<T>(string path) where T : UnityEngine.Object
	{
		if (path.StartsWith("bin/")) {
			return null;
		}

		AssetBundle assetBundle;
		string pathToLoad;
		if (TryLoadAssetBundle(path, out assetBundle, out pathToLoad)) {
			var asset = assetBundle.LoadAsset<T>(pathToLoad);
			return asset;
		}

		return null;
	}

	public T[] LoadAll<T>(string path) where T : UnityEngine.Object
	{
		if (path.StartsWith("bin/")) {
			return null;
		}

		AssetBundle assetBundle;
		string pathToLoad;
		if (TryLoadAssetBundle(path, out assetBundle, out pathToLoad)) {
			var asset = assetBundle.LoadAssetWithSubAssets<T>(pathToLoad);
			return asset;
		}

		return null;
	}

	// use to replace common.LoadResoureEncFileAsBytes
	public byte[] LoadEncAsBytes(string path)
	{
		// Unlike the asset loaders, this has no bin/ check; the whole file is read, then decrypted
		// and unzipped in place.
		var file = GetBundleFileToLoad(path);
		if (file != null) {
			byte[] data = File.ReadAllBytes(file.fullPath);
			ResCrypt.Decrypt(ref data);
			ResCrypt.UnzipIfNeeded(ref data);
			return data;
		}
		return null;
	}

	bool TryLoadAssetBundle(string path, out AssetBundle asset, out string pathToLoad)
	{
		asset = null;
		pathToLoad = null;

		var file = GetBundleFileToLoad(path);
		if (file != null) {
			// Gives up instead of synchronously opening a file that an async create is already
			// opening.
			if (bundleLoadingRequests.ContainsKey(file.fullPath)) {
				// to avoid block details, we give up here
				// Load asap after loading done may cause block on Load function
				return false;
			}

			if (!loadedBundles.TryGetValue(file.fullPath, out asset)) {
				// clean old asset bundle if exist
				if (file.parent.old != null && file.parent.old.files.ContainsKey(file.name)) {
					var oldFile = file.parent.old.files[file.name];
					if (loadedBundles.ContainsKey(oldFile.fullPath)) {
						loadedBundles[oldFile.fullPath].Unload(false);
						loadedBundles.Remove(oldFile.fullPath);
					}
				}

				// A failed open returns false and caches nothing.
				asset = AssetBundle.LoadFromFile(file.fullPath);
				if (asset == null) {
					return false;
				}

				loadedBundles.Add(file.fullPath, asset);
			}

			var names = asset.GetAllAssetNames();
			foreach (string name in names) {
				//path: Avatar/abc - we use lower path when pack dlc
				pathToLoad = "assets/dlc/" + DlcConfig.version + "/" + path.ToLower() + Path.GetExtension(name);
				if (pathToLoad == name)
					break;
				pathToLoad = null;
			}

			// The bundle stays loaded even when no asset name matches.
			return pathToLoad != null;
		}

		return false;
	}

	// fullClean or not
	public void UnloadAssets(bool fullClean)
	{
		// Iterates over a copy of the keys because entries are removed inside the loop.
		var keys = new List<string>(loadedBundles.Keys);
		foreach (var key in keys) {
			var ab = loadedBundles[key];

			// LoadAsyncr cannot unload loading asset bundle, this error is very easy to
			// understand since we don't know when can safely unload resource that from LoadAsync
			if (!fullClean && loadingAssetBundleRequest.ContainsKey(ab))
				continue;

			// Unload(true) also destroys objects loaded from the bundle; Unload(false) keeps them.
			ab.Unload(fullClean);
			loadedBundles.Remove(key);
		}

		if (fullClean) {
			// A full clean also waits for the async creates still running and unloads their
			// bundles with all their objects.
			CommonApplication.StartUnbreakableCoroutine(UnloadRestAssets());
		}
	}

	IEnumerator UnloadRestAssets()
	{
		// wait all asset bundle loading done and unload them
		// (over a copy, since a finished load removes its entry)
		foreach (var kv in new Dictionary<string, DlcAssetBundleRequest>(bundleLoadingRequests)) {
			while (!kv.Value.isAssetBundleCreateDone)
				yield return null;
			if (kv.Value.assetBundle != null)
				kv.Value.assetBundle.Unload(true);
		}
	}

	/// <summary>
	/// Returned to callers of LoadAsync: assetBundle_ is set when the bundle came from the cache,
	/// abcr when it is being created, and neither when the file was not found.
	/// </summary>
	public class DlcAssetBundleRequest
	{
		public AssetBundleCreateRequest abcr;	// null means asset bundle is already loaded from file
		public AssetBundleRequest abr;
		public AssetBundle assetBundle_;

		public AssetBundle assetBundle
		{
			get { return abcr != null ? abcr.assetBundle : assetBundle_; }
		}

		public virtual UnityEngine.Object asset
		{
			get { return abr != null ? abr.asset : null; }
		}

		// there is no abcr in sync mode
		public bool isAssetBundleCreateDone
		{
			get { return (abcr != null ? abcr.isDone : true); }
		}

		public virtual bool isDone
		{
			get {
				// A cached bundle is done once its asset request, if any, finishes; a bundle being
				// created needs both the create and an asset request to finish; with neither there
				// is nothing to wait for.
				if (assetBundle_ != null) {
					// maybe need load
					return (abr != null ? abr.isDone : true);
				} else if (abcr != null) {
					// need create and (maybe) need load
					return (abcr.isDone && (abr != null ? abr.isDone : false));
				} else {
					// no need to create and no need to load, return immediately
					return true;
				}
			}
		}
	}

	/// <summary>
	/// Reports done at once and returns whatever asset_ holds, with no bundle or asset request
	/// behind it.
	/// </summary>
	public class DlcLocalAssetBundleRequest : DlcAssetBundleRequest
	{
		public UnityEngine.Object asset_;

		public override UnityEngine.Object asset
		{
			get { return asset_; }
		}

		public override bool isDone
		{
			get { return true; }
		}
	}
}
