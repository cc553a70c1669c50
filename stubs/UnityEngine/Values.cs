// Stand-in for Unity's engine (UnityEngine), which these machines lack: the value types and math
// that the framework calls.
using System;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}
	}

	/// <summary>
	/// No == operator here; Unity's Vector3 has one that compares within a small tolerance.
	/// </summary>
	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 operator +(Vector3 a, Vector3 b)
		{
			return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static Vector3 operator -(Vector3 a, Vector3 b)
		{
			return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		}

		public static Vector3 operator *(Vector3 a, float d)
		{
			return new Vector3(a.x * d, a.y * d, a.z * d);
		}
	}

	public struct Quaternion
	{
		public float x;
		public float y;
		public float z;
		public float w;
	}

	public struct Color
	{
		public float r;
		public float g;
		public float b;
		public float a;

		public Color(float r, float g, float b, float a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}
	}

	public struct Bounds
	{
		public Vector3 center;
		public Vector3 size;

		public Bounds(Vector3 center, Vector3 size)
		{
			this.center = center;
			this.size = size;
		}

		public Vector3 min { get { return center - size * 0.5f; } }

		public Vector3 max { get { return center + size * 0.5f; } }

		public void SetMinMax(Vector3 min, Vector3 max)
		{
			size = max - min;
			center = min + size * 0.5f;
		}
	}

	public static class Mathf
	{
		public static float Clamp01(float value)
		{
			return value < 0f ? 0f : (value > 1f ? 1f : value);
		}

		public static float Lerp(float a, float b, float t)
		{
			return a + (b - a) * Clamp01(t);
		}

		public static int RoundToInt(float f)
		{
			return (int)Math.Round(f);
		}
	}
}
