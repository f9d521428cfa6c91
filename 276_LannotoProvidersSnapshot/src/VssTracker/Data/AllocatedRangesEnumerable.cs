/*
 * Enumerates the allocated byte ranges of an open file by sending FSCTL_QUERY_ALLOCATED_RANGES
 * through DeviceIoControl. On its first MoveNext the enumerator reads the file size; it then
 * fetches up to 256 ranges per call into a fixed buffer and yields them one at a time. After each
 * range it moves the next query's start past that range, so when a reply was only partial, the
 * following query continues where the last one stopped. Each GetEnumerator call returns an
 * independent enumerator that shares the same handle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

using Lannoto.Providers.Snapshot.VssTracker.Providers;


namespace Lannoto.Providers.Snapshot.VssTracker.Data
{
	internal class AllocatedRangesEnumerable : IEnumerable, IEnumerable<VssTrackerRange>
	{
		private readonly SafeFileHandle fileHandle;

		public AllocatedRangesEnumerable(SafeFileHandle fileHandle)
		{
			this.fileHandle = fileHandle;
		}

		public IEnumerator<VssTrackerRange> GetEnumerator()
		{
			return new AllocatedRangesEnumerator(this.fileHandle);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new AllocatedRangesEnumerator(this.fileHandle);
		}

		private class AllocatedRangesEnumerator : IEnumerator<VssTrackerRange>, IDisposable, IEnumerator
		{
			private readonly SafeFileHandle fileHandle;

			private VssTrackerRange current;

			private bool ended;

			private bool repeat;

			/// <summary>
			/// Holds 4096 / 16 = 256 entries, since each entry is two longs.
			/// </summary>
			private readonly unsafe FILE_ALLOCATED_RANGE_BUFFER[] buffer = new FILE_ALLOCATED_RANGE_BUFFER[4096 / sizeof(FILE_ALLOCATED_RANGE_BUFFER)];

			private int index;

			private int maxIndex;

			private FILE_ALLOCATED_RANGE_BUFFER allocatedrangebuffer;

			private long length;

			/// <summary>
			/// Set by Reset, so the file size is read on the first MoveNext rather than in the
			/// constructor.
			/// </summary>
			private bool first;

			public unsafe AllocatedRangesEnumerator(SafeFileHandle fileHandle)
			{
				this.fileHandle = fileHandle;
				this.Reset();
			}

			public VssTrackerRange Current
			{
				get
				{
					return this.current;
				}
			}

			object IEnumerator.Current
			{
				get
				{
					return this.current;
				}
			}

			public void Dispose()
			{
			}

			public unsafe bool MoveNext()
			{
				if (this.ended)
				{
					return false;
				}
				if (this.first)
				{
					// The first query covers the whole file, from offset 0 for its full size.
					this.allocatedrangebuffer.Length = this.length = NativeMethods.GetFileSize(this.fileHandle);
					this.first = false;
				}
				if (this.index >= this.maxIndex)
				{
					if (this.repeat)
					{
						FILE_ALLOCATED_RANGE_BUFFER query = this.allocatedrangebuffer;
						uint bytesReturned;
						bool success;
						fixed (FILE_ALLOCATED_RANGE_BUFFER* bufferPtr = this.buffer)
						{
							success = NativeMethods.DeviceIoControl(this.fileHandle, NativeMethods.IoControlCode.FSCTL_QUERY_ALLOCATED_RANGES, &query, (uint)sizeof(FILE_ALLOCATED_RANGE_BUFFER), bufferPtr, (uint)(this.buffer.Length * sizeof(FILE_ALLOCATED_RANGE_BUFFER)), &bytesReturned, null);
						}
						if (!success)
						{
							int lastWin32Error = Marshal.GetLastWin32Error();
							// This error code ends the enumeration with no exception and no
							// further queries.
							if (lastWin32Error == 38)
							{
								this.repeat = false;
								this.ended = true;
								bool result = false;
								return result;
							}
							// Any other failure throws. This code alone is tolerated and leaves
							// repeat true, so another query follows once the partial batch is
							// consumed.
							if (lastWin32Error != 234)
							{
								throw new Win32Exception(lastWin32Error, "An error occurred while fetching retrieval pointers");
							}
						}
						else
						{
							this.repeat = false;
						}
						this.index = 0;
						this.maxIndex = (int)bytesReturned / sizeof(FILE_ALLOCATED_RANGE_BUFFER);
						if (this.maxIndex == 0)
						{
							this.ended = true;
							bool result = false;
							return result;
						}
					}
					else
					{
						this.ended = true;
						bool result = false;
						return result;
					}
				}
				// The next query starts right after the range being returned. For example, with
				// length 10000, the range (0, 4096) sets the query to offset 4096 and length 5904.
				this.allocatedrangebuffer.FileOffset = this.buffer[this.index].FileOffset + this.buffer[this.index].Length;
				this.allocatedrangebuffer.Length = this.length - this.allocatedrangebuffer.FileOffset;
				this.current = new VssTrackerRange(this.buffer[this.index].FileOffset, this.buffer[this.index].Length);
				this.index++;
				return true;
			}

			public void Reset()
			{
				this.allocatedrangebuffer = new FILE_ALLOCATED_RANGE_BUFFER
				{
					FileOffset = 0L
				};
				this.index = 0;
				this.maxIndex = 0;
				this.repeat = true;
				this.ended = false;
				this.current = default(VssTrackerRange);
				this.length = -1L;
				this.first = true;
			}
		}

		private struct FILE_ALLOCATED_RANGE_BUFFER
		{
			public long FileOffset;

			public long Length;
		}
	}
}
