namespace common {
	public static class BuildEnv {
		// The key of this platform in the content index.
		public static string platform {
			get {
#if UNITY_IOS
				return "iOS";
#else
				return "Android";
#endif
			}
		}
	}
}
