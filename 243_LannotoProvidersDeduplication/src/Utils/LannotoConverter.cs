namespace Lannoto.Providers.Deduplication.Utils
{
	using System;
	using System.Diagnostics;
	using Lannoto.Contracts.Data.DataStructures;

	public static class LannotoConverter
	{
		/// <summary>
		/// The split computes the 2 parts necessary for the checksum
		/// computed as parts 1 and 2 are signed longs, so the highest bit will represent the sign,
		/// and there will be some overflows (which is acceptable)
		/// </summary>
		public static LannotoTuple<long, long> SplitChecksum(this byte[] checksum)
		{
			// A null checksum gives a null result. Any array shorter than 16 bytes throws
			// IndexOutOfRangeException, and bytes past index 15 are ignored.
			if (checksum == null)
			{
				return null;
			}
			// Big-endian packing: byte 0 becomes the top 8 bits, so a first byte of 0x80 or more
			// makes part1 negative.
			var part1 = (long)checksum[0] << 56 | (long)checksum[1] << 48 |
						(long)checksum[2] << 40 | (long)checksum[3] << 32 |
						(long)checksum[4] << 24 | (long)checksum[5] << 16 |
						(long)checksum[6] << 8 | checksum[7];
			var part2 = (long)checksum[8] << 56 | (long)checksum[9] << 48 |
						(long)checksum[10] << 40 | (long)checksum[11] << 32 |
						(long)checksum[12] << 24 | (long)checksum[13] << 16 |
						(long)checksum[14] << 8 | checksum[15];

			return Lannoto.Contracts.Data.DataStructures.LannotoTuple.Create(part1, part2);
		}

		/// <summary>
		/// The merge computes a single byte checksum from the given part checksums
		/// </summary>
		public static byte[] MergeChecksum(this long checksumPart1, long checksumPart2)
		{
			// This is the inverse of SplitChecksum. Bytes come out in the same big-endian order,
			// so a split followed by a merge returns the original 16 bytes.
			byte[] result = new byte[]
			{
				(byte)(checksumPart1 >> 56),
				(byte)(checksumPart1 >> 48),
				(byte)(checksumPart1 >> 40),
				(byte)(checksumPart1 >> 32),
				(byte)(checksumPart1 >> 24),
				(byte)(checksumPart1 >> 16),
				(byte)(checksumPart1 >> 8),
				(byte)checksumPart1,
				(byte)(checksumPart2 >> 56),
				(byte)(checksumPart2 >> 48),
				(byte)(checksumPart2 >> 40),
				(byte)(checksumPart2 >> 32),
				(byte)(checksumPart2 >> 24),
				(byte)(checksumPart2 >> 16),
				(byte)(checksumPart2 >> 8),
				(byte)checksumPart2,
			};

			return result;
		}

		/// <summary>
		/// Converts <see cref="Stopwatch"/> ticks to <see cref="TimeSpan"/> ticks.
		/// <para>Uses an integer multiplication first; when it overflows, falls back to a floating point division.</para>
		/// </summary>
		public static long StopwatchTicksToTimeSpanTicks(long swTicks)
		{
			try
			{
				// Multiplying before dividing keeps full integer precision. Example: with a
				// frequency of 3,000,000, 3,000,000 stopwatch ticks give 10,000,000 TimeSpan
				// ticks, which is one second.
				return checked(swTicks * TimeSpan.TicksPerSecond) / Stopwatch.Frequency;
			}
			catch (OverflowException)
			{
				try
				{
					// This path is reached only for very large tick counts. The double loses the
					// low-order digits.
					return checked((long)((double)swTicks / Stopwatch.Frequency * TimeSpan.TicksPerSecond));
				}
				catch (OverflowException)
				{
					//Assume this will be handled by downstream
					return long.MaxValue;
				}
			}
		}
	}
}
