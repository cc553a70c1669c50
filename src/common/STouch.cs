/*
 * Plain record of one touch: id, phase, taps, start and current positions, deltas, timing and
 * simple gesture type.
 */
using UnityEngine;

namespace common
{
	public class STouch
	{
		public int touchId;

		public TouchPhase phase;

		public float deltaTime;

		public int tapCount;

		public Vector2 position;

		public Vector2 deltaPosition;

		public float startTime;

		public Vector2 startPosition;

		public SimpleGestureType simpleGestureType;
	}
}
