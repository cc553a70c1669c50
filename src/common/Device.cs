/*
 * Gives the device id as Unity's SystemInfo reports it.
 */
using UnityEngine;

namespace common {
	public static class Device {
		public static string uuid { get { return SystemInfo.deviceUniqueIdentifier; } }
	}
}
