namespace common {
	/*
     * Static generator of a sequence of IDs
     * for tracking events across threads.
     */
	public class SequenceGenerator {
		private static object uintGeneratorLock = new object();
		private static uint uintGenerator = 0U;


		// Returns the next sequence number from a uint generator.
		public static uint GetNextUintInSequence() {
            // The lock keeps read and increment atomic; past 4294967295 the counter wraps to 0
            // when unchecked.
            lock (uintGeneratorLock) {
				uint returnValue = uintGenerator;
				uintGenerator++;

                return returnValue;
            }
		}
	}
}
