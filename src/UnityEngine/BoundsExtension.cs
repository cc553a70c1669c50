/*
 * Extension methods on Unity's Bounds that list the box's eight corners, grow it about its center
 * by a fraction, and measure its footprint on the XZ plane.
 */
using UnityEngine;

namespace UnityEngine
{
	public static class BoundsExtension
	{
		/// <summary>
		/// Corners 0–3 trace the bottom face (y = min.y) as min, +x, +x+z, +z; corners 4–7 repeat
		/// that order one size.y higher, so i and i+4 are vertical pairs.
		/// </summary>
		public static Vector3[] GetBoundary(this Bounds bounds)
		{
			Vector3[] boundary = new Vector3[8];
			Vector3 size = bounds.size;
			boundary[0] = bounds.min;
			boundary[1] = boundary[0] + new Vector3(size.x, 0.0f, 0.0f);
			boundary[2] = boundary[0] + new Vector3(size.x, 0.0f, size.z);
			boundary[3] = boundary[0] + new Vector3(0.0f, 0.0f, size.z);
			boundary[4] = boundary[0] + new Vector3(0.0f, size.y, 0.0f);
			boundary[5] = boundary[4] + new Vector3(size.x, 0.0f, 0.0f);
			boundary[6] = boundary[4] + new Vector3(size.x, 0.0f, size.z);
			boundary[7] = boundary[4] + new Vector3(0.0f, 0.0f, size.z);

			return boundary;
		}

		/// <summary>
		/// Bounds is a struct, so the caller's copy is untouched and the grown box is returned.
		/// Each corner moves away from the center by loose times its offset, so extents scale by (1
		/// + loose): min −1 and max 1 with loose 0.5 give −1.5 and 1.5. A negative value shrinks
		/// the box.
		/// </summary>
		public static Bounds Loose(this Bounds bounds, float loose)
		{
			Vector3 min = bounds.min;
			Vector3 max = bounds.max;
			Vector3 diffMin = min - bounds.center;
			Vector3 diffMax = max - bounds.center;
			bounds.SetMinMax(min + diffMin * loose, max + diffMax * loose);

			return bounds;
		}

		public static float GetProjectedAreaOnXZPlane(this Bounds bounds)
		{
			Vector3 size = bounds.max - bounds.min;
			return size.x * size.z;
		}
	}
}
