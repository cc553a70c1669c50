/*
 * Base record for a gesture, holding only its type, which subclasses set.
 */
using UnityEngine;

namespace common
{
	public class SGesture
	{
		public GestureType gestureType;
	}
}
