/*
 * Index source that names its index file from the server version alone and has no index-id file,
 * so the id check goes straight to reading the index.
 */
using UnityEngine;
using common;

class DlcBinIndex : DlcWebIndex
{
	public DlcBinIndex(string rootUrl, string downloadDir, string gameVersion, string serverVer, DlcIndex.NotifyBundleFileUpdated notifyFileUpdated, int existIndexId = 0, int existBundleVersion = 0)
		: base(rootUrl, downloadDir, gameVersion, serverVer, notifyFileUpdated, existIndexId, existBundleVersion)
	{
		indexId = existIndexId;
		// The game version passed in is replaced by a fixed value after the base constructor has
		// used the caller's.
		this.gameVersion = "0.0.1";
	}

	protected override string cIndexId
	{
		get { return null; }
	}

	protected override string cIndexPrefix
	{
		get
		{
			return "dlc_index_bin_";
		}
	}


	protected override string cIndex
	{
		get { return cIndexPrefix + this.serverVer; }
	}

	protected override void CheckIndexId()
	{
		// With no id file to check, the index-id step falls through directly to the index check.
		this.CheckIndex();
	}
}
