/*
 * Debug entry tagged Utils/OrdinalStr that shows ordinals of sample numbers in one toast.
 */
using UnityEngine;

namespace common {
	internal static class StringFormatTest {
		[FloatingDebug.Item("Utils", "OrdinalStr")]
		static void ToOrdinalString() {
			Toast.Show(string.Join(", ", System.Array.ConvertAll(new int[] { 1, 2, 3, 11, 22, 112 }, n => n.ToOrdinalString())));
		}
	}
}
