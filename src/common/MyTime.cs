using System;
using System.Globalization;

namespace common {
	public class MyTime {
		public static readonly DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public DateTime time { get; private set; }

		// Parses an HTTP Date header, e.g. "Sun, 06 Nov 1994 08:49:37 GMT".
		public static MyTime FromString(string httpDate) {
			return new MyTime { time = DateTime.ParseExact(httpDate, "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) };
		}
	}
}
