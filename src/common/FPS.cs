using UnityEngine;

namespace common {
	public static class FPS {
		static int frames;
		static float since;

		// Frames per second over the last whole second.
		public static float rate { get; private set; }

		public static void Update() {
			frames++;
			float elapsed = Time.realtimeSinceStartup - since;
			if (elapsed >= 1f) {
				rate = frames / elapsed;
				frames = 0;
				since = Time.realtimeSinceStartup;
			}
		}
	}
}
