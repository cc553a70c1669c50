// Stand-in for Unity's engine (UnityEngine), which these machines lack: time, application,
// device, log and touch input, as the host loop (EngineLoop) sets them.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
	public static class Time
	{
		public static float deltaTime { get; internal set; }
		public static float realtimeSinceStartup { get; internal set; }
		public static int frameCount { get; internal set; }
	}

	public static class Application
	{
		public static int targetFrameRate;
		/// <summary>
		/// Settable here so the host can choose the directory; in Unity it is read-only.
		/// </summary>
		public static string persistentDataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "persistent");
		public static string bundleIdentifier { get; set; } = "com.example.game";
	}

	public static class SystemInfo
	{
		public static int systemMemorySize
		{
			get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); }
		}

		public static string deviceUniqueIdentifier
		{
			get { return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant(); }
		}
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}

		public static void LogWarning(object message)
		{
			Console.WriteLine("Warning: " + message);
		}

		public static void LogError(object message)
		{
			// Prints to standard output with an "Error: " prefix, which the tests match.
			Console.WriteLine("Error: " + message);
		}
	}

	public enum TouchPhase
	{
		Began,
		Moved,
		Stationary,
		Ended,
		Canceled
	}

	public struct Touch
	{
		public int fingerId;
		public TouchPhase phase;
		public Vector2 position;
		public Vector2 deltaPosition;
		public float deltaTime;
		public int tapCount;
	}

	public static class Input
	{
		// Set by the host: the touches of the current frame.
		public static Touch[] touches { get; set; } = new Touch[0];

		public static int touchCount { get { return touches.Length; } }

		public static Touch GetTouch(int index)
		{
			return touches[index];
		}
	}

	public class WaitForSeconds
	{
		internal float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	public class TextAsset : Object
	{
		public byte[] bytes { get; private set; }

		public string text { get { return Encoding.UTF8.GetString(bytes); } }

		internal TextAsset(string name, byte[] bytes)
		{
			this.name = name;
			this.bytes = bytes;
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class SerializeField : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class HideInInspector : Attribute
	{
	}
}

namespace UnityEngine.Serialization
{
	[AttributeUsage(AttributeTargets.Field)]
	public class FormerlySerializedAs : Attribute
	{
		public FormerlySerializedAs(string oldName)
		{
		}
	}
}

namespace UnityEngine.Assertions
{
	// Only the namespace is used; Toast imports it.
	public static class Assert
	{
	}
}
