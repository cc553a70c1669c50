/*
 * Base state machine for downloads. Start moves Idle to Downloading and calls StartDownload once,
 * after which the caller must call Update repeatedly; each Update while Downloading calls
 * Downloading until the subclass sets a terminal state. The next Update then runs EndDownload,
 * maps that state to an Error result and moves to End. AsyncOperation is a live view of position,
 * size and result.
 */
using UnityEngine;

public abstract class DlcDownloader
{
	public enum State
	{
		Idle,
		Downloading,
		Success,
		DiskError,
		NetError,
		Cancel,
		End
	}

	public enum Error
	{
		NotReady,
		NotExist,
		Downloaded,
		DiskError,
		NetError,
		Cancel,
		OK
	}

	protected State state = State.Idle;

	public class AsyncOperation
	{
		DlcDownloader downloader;
		public AsyncOperation(DlcDownloader downloader)
		{
			this.downloader = downloader;
		}

		public string name { get { return downloader.name; } }
		public long downloadedSize { get { return downloader.position; } }
		public long size { get { return downloader.totalSize; } }
		public bool isDone { get { return downloader.state == State.End; } }
		public Error success { get { return downloader.success; } }

		public float progress
		{
			// With a size of zero this float division gives NaN or infinity rather than throwing.
			get { return (float)downloadedSize / size; }
		}

		public byte[] content { get { return downloader.content; } }

		public void Stop()
		{
			downloader.Stop();
		}
	}

	public AsyncOperation op;
	/// <summary>
	/// Stays NotReady until Update has processed a terminal state.
	/// </summary>
	Error success = Error.NotReady;

	protected string name;
	protected string toDir;
	protected long position;
	protected long totalSize;
	protected byte[] content;

	protected abstract void StartDownload();
	protected abstract void Downloading();
	protected abstract void EndDownload();

	public DlcDownloader(string name, string toDir, long expectSize = 0)
	{
		this.name = name;
		this.toDir = toDir;
		this.totalSize = expectSize;

		op = new AsyncOperation(this);
	}

	protected void SetState(State s)
	{
		state = s;
	}

	/// <summary>
	/// Only an idle downloader starts; later calls return the same operation.
	/// </summary>
	public AsyncOperation Start()
	{
		if (state == State.Idle)
		{
			SetState(State.Downloading);
			StartDownload();
		}

		return op;
	}

	public void Stop()
	{
		SetState(State.Cancel);
	}

	public virtual void Update()
	{
		switch(state)
		{
		case State.Idle:
			break;
		case State.Downloading:
			Downloading();
			break;
		case State.Success:
		case State.DiskError:
		case State.NetError:
		case State.Cancel:
			EndDownload();

			if (state == State.Success)
			{
				success = Error.Downloaded;
			}
			else if (state == State.DiskError)
			{
				success = Error.DiskError;
			}
			else if (state == State.NetError)
			{
				success = Error.NetError;
			}
			else if (state == State.Cancel)
			{
				success = Error.Cancel;
			}

			SetState(State.End);
			break;
		case State.End:
			break;
		}
	}
}
