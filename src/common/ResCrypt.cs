using System.IO;
using System.IO.Compression;

namespace common {
	public static class ResCrypt {
		public static void Decrypt(ref byte[] data) {
			// The project's resource decryption is withheld by its own rule: the bytes stay as they are.
		}

		public static void UnzipIfNeeded(ref byte[] data) {
			if (data.Length < 2 || data[0] != 0x1f || data[1] != 0x8b)
				return;
			using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
			using (var unzipped = new MemoryStream()) {
				gzip.CopyTo(unzipped);
				data = unzipped.ToArray();
			}
		}
	}
}
