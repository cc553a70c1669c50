/*
 * Computes a CRC-32 over bytes fed in one or more calls. The 256-entry table is built once from
 * the reflected polynomial. Each instance keeps its own running register, which starts all ones
 * and is inverted when read.
 */
namespace common {
	/// <summary>
	/// CRC-32 (IEEE, as zlib's crc32), accumulated over successive calls.
	/// </summary>
	public class Crc32Calculator {
		static readonly uint[] table = MakeTable();
		uint value = 0xFFFFFFFF;

		public uint Crc { get { return ~value; } }

		public uint CalculateBytesCrc(byte[] bytes, int offset, int count) {
			for (int i = offset; i < offset + count; i++)
				value = table[(value ^ bytes[i]) & 0xFF] ^ (value >> 8);
			return Crc;
		}

		static uint[] MakeTable() {
			var t = new uint[256];
			for (uint n = 0; n < 256; n++) {
				uint c = n;
				for (int k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				t[n] = c;
			}
			return t;
		}
	}
}
