/*
 * Debug entry tagged Utils/Toast that shows a fixed test message as a toast.
 */
using common;
using UnityEngine;

internal class ToastTest {
	[FloatingDebug.Item("Utils", "Toast")]
	static void Show() {
		Toast.Show("test toast");
	}
}
