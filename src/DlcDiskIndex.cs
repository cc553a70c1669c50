/*
 * Reads the index from local files in the download directory. CheckIndexId parses the id file as
 * an integer, giving NoUpdate when it is missing or unparsable and UpdateIndexId otherwise.
 * CheckIndex hands the index file's text to SetIndex, or gives NoUpdate when the file is absent.
 */
using UnityEngine;
using System.IO;

public class DlcDiskIndex : DlcIndex
{
	public DlcDiskIndex(string rootUrl, string downloadDir, string gameVersion, NotifyBundleFileUpdated notifyFileUpdated)
		: base(rootUrl, downloadDir, gameVersion, null, notifyFileUpdated)
	{
	}

	protected override void CheckIndexId()
	{
		var indexIdFile = downloadDir + "/" + cIndexId;
		if (File.Exists(indexIdFile))
		{
			string txt = File.ReadAllText(indexIdFile);
			try
			{
				indexId = int.Parse(txt);
			}catch
			{
				SetState(State.NoUpdate);
				return;
			}

			SetState(State.UpdateIndexId);
		}
		else
		{
			SetState(State.NoUpdate);
		}
	}

	protected override void CheckIndex()
	{
		var indexFile = downloadDir + "/" + cIndex;
		if (File.Exists(indexFile))
		{
			string txt = File.ReadAllText(indexFile);
			SetIndex(txt);
		}
		else
		{
			SetState(State.NoUpdate);
		}
	}
}
