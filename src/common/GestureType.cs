/*
 * Two gesture enums, each with a single value.
 */
namespace common {
	public enum GestureType {
		TwoFingers
	}

	public enum SimpleGestureType {
		None
	}
}
