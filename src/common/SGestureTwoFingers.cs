/*
 * State of a two-finger gesture: start and current positions of both fingers, directions, rotation
 * change and timing; the constructor tags it TwoFingers.
 */
using UnityEngine;

namespace common
{
	public class SGestureTwoFingers : SGesture
	{
		/// <summary>
		/// Each array holds one entry per finger, so it always has length 2.
		/// </summary>
		public Vector2[] startPosition = new Vector2[2];

		public Vector2 startDirection;

		public Vector2[] position = new Vector2[2];

		public Vector2 direction;

		public Quaternion deltaRotation;

		public float startTime;

		public float deltaTime;

		public SGestureTwoFingers()
		{
			gestureType = GestureType.TwoFingers;
		}
	}
}
