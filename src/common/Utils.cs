/*
 * Small platform helpers: the storage path (created if absent), free disk space, string join and
 * format, a lowercase hex MD5 of UTF-8 text, and a test for primitive, enum or string types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace common {
	public static class Utils {
		public static List<string> GetAvailableDiskPaths() {
			var path = Application.persistentDataPath;
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return new List<string> { path };
		}

		// Free bytes of the disk that holds path.
		public static long GetFreeSpace(string path) {
			// DriveInfo is given the full path and reports the drive that holds it.
			return new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace;
		}

		public static string Join(char separator, IEnumerable<string> values) {
			return string.Join(separator, values);
		}

		public static string Md5Sum(string text) {
			// Gives 32 lowercase hex characters, e.g. for "abc".
			return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
		}

		public static string Format(string format, params object[] args) {
			return string.Format(format, args);
		}

		public static bool IsBasicType(Type type) {
			return type.IsPrimitive || type.IsEnum || type == typeof(string);
		}
	}
}
