/*
 * Writes messages to Unity's log at info, warning and error level, each prefixed with the tag in
 * brackets, e.g. "[net] ready".
 */
using UnityEngine;

namespace common {
	public class DevLog {
		string tag;

		public DevLog(string tag) {
			this.tag = tag;
		}

		public void Info(string msg) {
			Debug.Log("[" + tag + "] " + msg);
		}

		public void Warning(string msg) {
			Debug.LogWarning("[" + tag + "] " + msg);
		}

		public void Error(string msg) {
			Debug.LogError("[" + tag + "] " + msg);
		}
	}
}
