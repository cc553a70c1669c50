using UnityEngine;

namespace common {
	internal static class StringFormatTest {
		/// <summary>
		/// Debug-menu test entry, grouped under Utils and labeled OrdinalStr.
		/// </summary>
		[FloatingDebug.Item("Utils", "OrdinalStr")]
		static void ToOrdinalString() {}
	}
}
