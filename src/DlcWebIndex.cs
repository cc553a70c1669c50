/*
 * Gets the index id and the index over HTTP from rootUrl. Progress is advanced by repeated Update
 * calls. CheckIndexId starts the id download; Update polls it and sets NoUpdate on failure or when
 * the id equals existIndexId. CheckIndex uses a saved index file if one exists, and otherwise
 * downloads the index and hands its text to SetIndex.
 */
using System.IO;
using System.Text;

public class DlcWebIndex : DlcIndex
{
	private DlcHttpDownloader indexIdDownloader;

	private DlcHttpDownloader indexDownloader;

	public DlcWebIndex(string rootUrl, string downloadDir, string gameVersion, string serverVer, NotifyBundleFileUpdated notifyFileUpdated, int existIndexId = 0, int existBundleVersion = 0)
	: base(rootUrl, downloadDir, gameVersion, serverVer, notifyFileUpdated, existIndexId, existBundleVersion)
	{
	}

	public override void Update()
	{
		// The base update runs first, then the downloader for the current state is polled.
		base.Update();
		switch (state)
		{
		case State.UpdateIndexId:
			indexIdDownloader.Update();
			if (indexIdDownloader.op.isDone)
			{
				if (indexIdDownloader.op.success == DlcDownloader.Error.Downloaded)
				{
					byte[] content = indexIdDownloader.op.content;
					string s = Encoding.UTF8.GetString(content);
					// The body must be a plain integer, since int.Parse throws otherwise. A
					// different id leaves the state unchanged here.
					indexId = int.Parse(s);
					if (indexId == existIndexId)
					{
						SetState(State.NoUpdate);
					}
				}
				else
				{
					SetState(State.NoUpdate);
					// The downloader's error code is kept as lastDownloadError.
					lastDownloadError = indexIdDownloader.op.success;
				}
			}
			break;
		case State.UpdateIndex:
			indexDownloader.Update();
			if (indexDownloader.op.isDone)
			{
				if (indexDownloader.op.success == DlcDownloader.Error.Downloaded)
				{
					byte[] content = indexDownloader.op.content;
					string indexContent = Encoding.UTF8.GetString(content);
					SetIndex(indexContent);
				}
				else
				{
					SetState(State.NoUpdate);
					lastDownloadError = indexDownloader.op.success;
				}
			}
			break;
		}
	}

	protected override void CheckIndexId()
	{
		string url = rootUrl + cIndexId;
		string fileName = cIndexId;
		// returnContent is set so the body is available in op.content for Update to parse.
		indexIdDownloader = new DlcHttpDownloader(url, fileName, downloadDir, fileName, -1L, 0L, returnContent: true);
		indexIdDownloader.Start();
		SetState(State.UpdateIndexId);
	}

	protected override void CheckIndex()
	{
		string url = rootUrl + cIndex;
		string fileName = cIndex;
		string path = downloadDir + "/" + fileName;
		// A saved copy of the index is used without contacting the server.
		if (File.Exists(path))
		{
			string indexContent = File.ReadAllText(path);
			SetIndex(indexContent);
		}
		else
		{
			indexDownloader = new DlcHttpDownloader(url, fileName, downloadDir, fileName, -1L, 0L, returnContent: true);
			indexDownloader.Start();
			SetState(State.UpdateIndex);
		}
	}
}
