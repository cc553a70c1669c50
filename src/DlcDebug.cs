using UnityEngine;
using common;

public class DlcDebug
{
	public static readonly string TAG = "DLC";
	static DevLog devLog_;

	static DevLog devLog
	{
		get
		{
			if (devLog_ == null)
			{
				devLog_ = new DevLog(TAG);
			}

			return devLog_;
		}
	}

	[System.Diagnostics.Conditional("USE_LOG_OUTPUT")]
	public static void Log(string msg)
	{
#if USE_LOG_OUTPUT
		devLog.Info(msg);
#endif
	}

	[System.Diagnostics.Conditional("USE_LOG_OUTPUT")]
	public static void LogWarning(string msg)
	{
#if USE_LOG_OUTPUT
		devLog.Warning(msg);
#endif
	}

	[System.Diagnostics.Conditional("USE_LOG_OUTPUT")]
	public static void LogError(string msg)
	{
#if USE_LOG_OUTPUT
		devLog.Error(msg);
#endif
	}

	[System.Diagnostics.Conditional("USE_LOG_OUTPUT")]
	public static void Assert(bool condition, string msg)
	{
#if USE_LOG_OUTPUT
		if (!condition)
		{
			devLog.Error(msg);
		}
#endif
	}
}
