/*
 * Reports what changed on one volume between two shadow copies, and checks those reports. The
 * constructor looks up both snapshots through WMI, checks that they belong to the same volume and
 * are in time order, and opens a native tracker handle that the volume block enumerators read
 * from. The file methods open the same path under both snapshot device roots. They build changed
 * byte ranges from allocation differences, file extents and the volume change bitmap, then merge
 * those ranges or pack them into a chunk bitmap. FindMismatches compares bytes in areas that the
 * mapping data cannot prove equal and that change tracking did not report. Construct first,
 * enumerate while the handle is live, and dispose last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Lannoto.Common.Utils.IO;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Providers.Snapshot.VssTracker.Data;
using Lannoto.Providers.Snapshot.VssTracker.Interfaces;
using Microsoft.Win32.SafeHandles;

namespace Lannoto.Providers.Snapshot.VssTracker.Providers
{
	internal sealed partial class VssTracker : IVssTracker, IDisposable
	{
		/// <summary>
		/// Native tracker handle from VssTrackerInit; IntPtr.Zero means none is held, which is what
		/// Dispose tests before freeing.
		/// </summary>
		IntPtr handle;
		/// <summary>
		/// Bytes per tracked block, taken from the enum's numeric value; sizes read buffers and
		/// turns block numbers into byte offsets.
		/// </summary>
		UInt64 blockSize;
		/// <summary>
		/// Device object path of the newer snapshot; Path.Combine joins file paths onto it.
		/// </summary>
		String vssToDeviceRoot;
		String vssFromDeviceRoot;

		/// <summary>
		/// Takes the first Win32_ShadowCopy row whose ID matches the braced ("B") GUID text and
		/// returns its DeviceObject, with VolumeName and InstallDate as outputs.
		/// </summary>
		private static String GetVssDeviceRoot(Guid snapshotID, out String volume, out DateTime snapshotTime)
		{
			using (var s = new ManagementObjectSearcher(
				new SelectQuery("SELECT * FROM Win32_ShadowCopy WHERE ID = \"" + snapshotID.ToString("B") + "\"")))
			{
				using (var col = s.Get())
				{
					foreach (ManagementObject o in col)
					{
						// InstallDate arrives as a CIM datetime string, so it goes through
						// ManagementDateTimeConverter.
						snapshotTime = ManagementDateTimeConverter.ToDateTime((string)o.Properties["InstallDate"].Value);
						volume = (String)o.Properties["VolumeName"].Value;
						return (String)o.Properties["DeviceObject"].Value;
					}
				}
			}
			// No row matched: out values must still be assigned, and the null return is what the
			// constructor tests for.
			snapshotTime = new DateTime();
			volume = null;
			return null;
		}

		/// <summary>
		/// All WMI checks run before VssTrackerInit, so a bad snapshot pair throws before any
		/// native handle exists.
		/// </summary>
		internal VssTracker(Guid from, Guid to, VssTrackerBlockSize blockSize, VssTrackerFlags flags)
		{
			// An empty GUID is treated as a missing argument.
			if (from == default(Guid)) throw new ArgumentNullException("from");
			if (to == default(Guid)) throw new ArgumentNullException("to");
			if (from == to) throw new Exception("from and to snapshots cannot be the same");
			// IsDefined rejects any value without its own name in the enum, including OR-ed
			// combinations.
			if (!Enum.IsDefined(typeof(VssTrackerBlockSize), blockSize))
				throw new ArgumentOutOfRangeException("blockSize");

			String from_volume, to_volume;
			DateTime from_time, to_time;
			vssFromDeviceRoot = GetVssDeviceRoot(from, out from_volume, out from_time);
			if (vssFromDeviceRoot == null)
				throw new Exception(String.Format("Could not find from snapshot with ID {0}", from));
			if (from_volume == null)
				throw new Exception(String.Format("could not find original volume for from snapshot with ID {0}", from));
			vssToDeviceRoot = GetVssDeviceRoot(to, out to_volume, out to_time);
			if (vssToDeviceRoot == null)
				throw new Exception(String.Format("Could not find to snapshot with ID {0}", to));
			if (to_volume == null)
				throw new Exception(String.Format("could not find original volume for to snapshot with ID {0}", to));
			// Ordinal, case-sensitive comparison of the two volume names.
			if (!string.Equals(from_volume,to_volume))
				throw new Exception("snapshots are not of the same volume");
			// Equal install times are rejected as well, not just an older "to".
			if (to_time <= from_time) throw new Exception("TO snapshot must be more recent than FROM snapshot");

			this.blockSize = (UInt64)blockSize;
			// The native call takes GUIDs in "D" form (no braces), unlike the WMI query above.
			var retval = NativeMethods.VssTrackerInit(out handle, to_volume, from.ToString("D"), to.ToString("D"), this.blockSize, flags);
			if (retval != VssTrackerErrorCode.Success)
			{
				// Zeroing the handle after a failed init keeps Dispose and the finalizer from
				// freeing it.
				handle = IntPtr.Zero;
				throw new VssTrackerException(retval);
			}
		}


		#region Dispose

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Not pertinent")]
		public void Dispose()
		{
			// Zeroing after the free makes repeated Dispose calls harmless; the finalizer is
			// suppressed only once something has been freed.
			if (handle != IntPtr.Zero)
			{
				NativeMethods.VssTrackerFreeHandle(handle);
				handle = IntPtr.Zero;
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// A tracker that was never disposed still frees its native handle when collected.
		/// </summary>
		~VssTracker()
		{
			Dispose();
		}

		#endregion

		#region VolumeGetBlocks

		/// <summary>
		/// The buffer's length goes in as the capacity; the native call writes back the bytes
		/// actually filled and the block's index.
		/// </summary>
		private VssTrackerErrorCode VolumeGetBlock(byte[] data, out UInt64 size, out UInt64 blockNumber, Boolean diffStrict)
		{
			UInt64 localSize = (ulong)data.Length, localBlockNumber;
			var errorCode = NativeMethods.VssTrackerGetBlock(handle, ref data, ref localSize, out localBlockNumber, diffStrict);
			size = localSize;
			blockNumber = localBlockNumber;
			return errorCode;
		}

		/// <summary>
		/// Lazily pulls one block per step until the native side reports Eof; any other code
		/// throws. Offset is blockNumber × blockSize, e.g. block 3 at 65536 bytes starts at 196608.
		/// </summary>
		public IEnumerable<VssTrackerBlock> VolumeGetBlocks(Boolean diffStrict = false)
		{
			while (true)
			{
				VssTrackerErrorCode error;
				// A fresh buffer each step, because every yielded block keeps its array.
				byte[] data = new byte[blockSize];
				UInt64 actualSize, blockNumber;
				error = VolumeGetBlock(data, out actualSize, out blockNumber, diffStrict);
				if (error == VssTrackerErrorCode.Eof) yield break;
				if (error != VssTrackerErrorCode.Success) throw new VssTrackerException(error);

				// Trims the buffer to the bytes actually returned.
				Array.Resize(ref data, (int)actualSize);
				yield return new VssTrackerBlock(blockNumber * blockSize, data);
			}
		}

		/// <summary>
		/// Joins blocks that follow each other directly into runs of up to maxSize bytes (64 MiB by
		/// default).
		/// </summary>
		public IEnumerable<VssTrackerBlock> VolumeGetBlocksCoalesced(Boolean diffStrict = false, int maxSize = 67108864)
		{
			// At least one block must fit in a run.
			if (maxSize < (int)blockSize)
				throw new ArgumentOutOfRangeException("maxSize");
			// Clears the low bits below blockSize, e.g. 100000 with 65536-byte blocks becomes
			// 65536.
			maxSize &= ~((int)blockSize - 1);

			byte[] pending = new byte[maxSize];
			ulong blockOffset = 0;
			ulong currentSize = 0;
			foreach (var b in VolumeGetBlocks(diffStrict))
			{
				UInt64 nextOffset = b.Offset;
				byte[] data = b.Data;
				// Appends only when this block starts exactly where the run ends and still fits in
				// the room left.
				if (nextOffset == blockOffset + currentSize &&
					(ulong)(maxSize - (int)currentSize) >= (ulong)data.Length)
				{
					// writing in place will be faster than reallocating for a larger returned byte[]
					Buffer.BlockCopy(data, 0, pending, (int)currentSize, data.Length);
					currentSize += (ulong)data.Length;
				}
				else
				{
					if (currentSize > 0)
					{
						// The trimmed run now belongs to the caller and must not be written again.
						Array.Resize(ref pending, (int)currentSize);
						yield return new VssTrackerBlock(blockOffset, pending);
						// at this point, actual buffer and next offset are invalid
						currentSize = (ulong)data.Length;
						// This block's array, copied into a new maxSize array by Array.Resize,
						// becomes the next run's buffer, so no separate copy is needed.
						Array.Resize(ref data, maxSize);
						pending = data;
					}
					else
					{
						// No run is pending, so the block is copied to the start of the existing
						// empty buffer.
						currentSize = (ulong)data.Length;
						// pending is bigger, and this one is the first that's being written
						Buffer.BlockCopy(data, 0, pending, 0, data.Length);
					}
					// The new run starts at this block's offset.
					blockOffset = nextOffset;
				}
			}
			// Flushes the last run, which no later block closes.
			if (currentSize > 0)
			{
				Array.Resize(ref pending, (int)currentSize);
				yield return new VssTrackerBlock(blockOffset, pending);
			}
		}
		#endregion

		#region FileCBT

		/// <summary>
		/// Table of set-bit counts for byte values 0–255, e.g. 0xB5 has 5; indexed with XORed bytes
		/// to count differing bits.
		/// </summary>
		private static readonly byte[] bitcounts = Enumerable.Range(0, 256).Select(x => (byte)Enumerable.Range(0, 8).Count(y => (x & (1 << y)) != 0)).ToArray();

		/// <summary>
		/// Yields the parts of a's allocated ranges that no allocated range of b covers. It walks
		/// both in a single pass, so each sequence is taken in increasing offset order. Example:
		/// A=[0,100) and B=[40,60) give [0,40) and then [60,100).
		/// </summary>
		private static IEnumerable<VssTrackerRange> FindDeallocatedAreas(SafeFileHandle a, SafeFileHandle b)
		{
			using (var rangesA = new AllocatedRangesEnumerable(a).GetEnumerator())
			using (var rangesB = new AllocatedRangesEnumerable(b).GetEnumerator())
			{
				// A zero-length rangeA means the next range must be pulled from a.
				VssTrackerRange rangeA = new VssTrackerRange();
				// When b has no ranges, the tail loop yields all of a unchanged.
				if (rangesB.MoveNext())
				{
					VssTrackerRange rangeB = rangesB.Current;
					while (true)
					{
						if (rangeA.Length == 0)
						{
							if (!rangesA.MoveNext())
								yield break;
							rangeA = rangesA.Current;
						}

						if (rangeA.Offset < rangeB.Offset)
						{
							// A ends before B begins, so all of it is outside B.
							if (rangeA.Offset + rangeA.Length <= rangeB.Offset)
							{
								yield return rangeA;
								// reset
								rangeA = new VssTrackerRange();
							}
							else
							{
								// Yields the part before B and keeps any part after B's end for
								// the next pass.
								Int64 firstLength = rangeB.Offset - rangeA.Offset;
								if (firstLength > 0)
									yield return new VssTrackerRange(rangeA.Offset, firstLength);

								Int64 endA = rangeA.Offset + rangeA.Length;
								Int64 endB = rangeB.Offset + rangeB.Length;
								rangeA = endA > endB ? new VssTrackerRange(endB, endA - endB) : default(VssTrackerRange);
							}
						}
						else if (rangeA.Offset >= (rangeB.Offset + rangeB.Length))
						{
							// A lies past B, so B advances; once b runs out, the rest of a is
							// yielded after the loop.
							if (!rangesB.MoveNext())
								break;
							rangeB = rangesB.Current;
						}
						else
						{
							// A starts inside B: the covered part is dropped and only a tail
							// beyond B survives.
							Int64 endA = rangeA.Offset + rangeA.Length;
							Int64 endB = rangeB.Offset + rangeB.Length;
							rangeA = endA > endB ? new VssTrackerRange(endB, endA - endB) : default(VssTrackerRange);
						}
					}
				}
				// A partly consumed range left over when b ran out.
				if (rangeA.Length != 0)
					yield return rangeA;
				while (rangesA.MoveNext())
					yield return rangesA.Current;
			}
		}

		/// <summary>
		/// Yields file-offset ranges that may differ between the snapshots. A file missing from the
		/// old snapshot, a file with a different identifier, or a resident file is reported whole.
		/// Otherwise it interleaves ranges deallocated since the old snapshot with per-block bitmap
		/// checks of each extent in the new snapshot.
		/// </summary>
		private IEnumerable<VssTrackerRange> FileCBTInternal(String file)
		{
			using (SafeFileHandle toFileHandle = NativeMethods.WindowsCreateFile(
				Path.Combine(vssToDeviceRoot, file.TrimStart('\\', '/')),
				NativeMethods.EFileAccess.GenericRead,
				NativeMethods.EFileShare.Read | NativeMethods.EFileShare.Write,
				IntPtr.Zero,
				NativeMethods.ECreationDisposition.OpenExisting,
				0,
				IntPtr.Zero))
			{
				if (toFileHandle.IsInvalid)
					throw new Win32Exception(Marshal.GetLastWin32Error(), "error while opening file from current snapshot");

				using (SafeFileHandle fromFileHandle = NativeMethods.WindowsCreateFile(
					Path.Combine(vssFromDeviceRoot, file.TrimStart('\\', '/')),
					NativeMethods.EFileAccess.GenericRead,
					NativeMethods.EFileShare.Read | NativeMethods.EFileShare.Write,
					IntPtr.Zero,
					NativeMethods.ECreationDisposition.OpenExisting,
					0,
					IntPtr.Zero))
				{
					// case - file was created between old and new snapshot
					if (fromFileHandle.IsInvalid)
					{
						int error = Marshal.GetLastWin32Error();
						// Only "file not found" means a newly created file; any other open error
						// throws.
						if (error == 2 /* ERROR_FILE_NOT_FOUND */)
						{
							// A new file is reported as a single range; an empty one yields
							// nothing.
							long length = NativeMethods.GetFileSize(toFileHandle);
							if (length != 0)
								yield return new VssTrackerRange(0, length);
							yield break;
						}
						throw new Win32Exception(error, "error while opening file from previous snapshot");
					}

					// Ranges allocated in the old copy but not in the new one; the enumerator is
					// lazy and is not advanced before the identifier check.
					using (var deallocatedEnumerator = FindDeallocatedAreas(fromFileHandle, toFileHandle).GetEnumerator())
					{
						// case - file is completely different from before
						if (NativeMethods.GetFileIdentifier(fromFileHandle) != NativeMethods.GetFileIdentifier(toFileHandle))
						{
							long length = NativeMethods.GetFileSize(toFileHandle);
							if (length != 0)
								yield return new VssTrackerRange(0, length);
							yield break;
						}
						
						// Now for the case that file has the same identifier
						// sparse file areas
						VssTrackerRange sparseRange = default(VssTrackerRange);
						// Pre-fetches the first deallocated range; a default range means none is
						// left.
						if (deallocatedEnumerator.MoveNext())
						{
							sparseRange = deallocatedEnumerator.Current;
						}
						//This bitmap contains the changes in the entire volume. Not just this file!
						byte[] bmp = VolumeChangesBitmap();

						// physical file range
						Int32 bytesPerCluster;
						Int64 sizeClusters;
						NativeMethods.GetClusterInfo(vssToDeviceRoot, out bytesPerCluster, out sizeClusters, toFileHandle, fromFileHandle);
						using (var extentEnumerator = NativeMethods.GetFileLogicalExtents(toFileHandle, bytesPerCluster, sizeClusters).GetEnumerator())
						{
							// With no extents the method ends here.
							if (!extentEnumerator.MoveNext())
								yield break;

							// case - file is resident
							if (extentEnumerator.Current.IsResident)
							{
								yield return new VssTrackerRange(0, extentEnumerator.Current.VirtualLength);
								yield break;
							}

							do
							{
								var extent = extentEnumerator.Current;
								// Emits deallocated ranges starting at or before this extent,
								// keeping output near offset order so that FileChanges can merge
								// neighbours.
								if (sparseRange.Length != 0)
								{
									// yield zero ranges that begin before the current one, and are not yet consumed
									bool repeat = true;
									while (repeat)
									{
										if (extent.VirtualOffset >= sparseRange.Offset)
										{
											yield return sparseRange;
											if (deallocatedEnumerator.MoveNext())
											{
												sparseRange = deallocatedEnumerator.Current;
											}
											else
											{
												sparseRange = default(VssTrackerRange);
												repeat = false;
											}
										}
										else
										{
											repeat = false;
										}
									}
								}
								
								//Normal extent in file. We need to cut this up into blocks according to the VSS bitmaps.
								
								Int64 fileOffset = extent.VirtualOffset;
								// Each step reaches the end of the current volume block or of the
								// extent. Example with 65536-byte blocks, volumeOffset 100000 and
								// length 200000: the first step covers 31072 bytes up to 131072,
								// and later steps cover full blocks until the last one is cut at
								// the extent end.
								Int64 volumeOffset = extent.PhysicalOffset;
								Int64 length = extent.PhysicalLength;
								Int64 endVolumeOffset = volumeOffset + length;
								while (length != 0)
								{
									Int64 blockNumber = volumeOffset / (Int64)blockSize;
									Int64 blockOffsetInFile = blockNumber * (Int64)blockSize;
									Int64 blockEndOffsetInFile = blockOffsetInFile + (Int64)blockSize;
									Int64 fileblocklength = (Int64)blockSize + blockOffsetInFile - volumeOffset;  //How many bytes of the block should we write to the output file?
									if (blockEndOffsetInFile > endVolumeOffset)
									{
										fileblocklength -= (blockEndOffsetInFile - endVolumeOffset);
									}
									// Bitmap bits are indexed by block number, lowest bit first:
									// block 11 is byte 1, mask 1<<3.
									if ((bmp[blockNumber >> 3] & (1 << (int)(blockNumber & 7))) != 0)
									{
										// In a compressed extent, physical bytes do not match file
										// bytes one for one, so any changed block reports the
										// whole virtual extent and scanning of that extent stops.
										if (extent.IsCompressed)
										{
											yield return new VssTrackerRange(extent.VirtualOffset, extent.VirtualLength);
											break;
										}
										yield return new VssTrackerRange(fileOffset, fileblocklength);
									}
									// File and volume offsets advance by the same amount, treating
									// the extent as a linear map.
									fileOffset += fileblocklength;
									volumeOffset += fileblocklength;
									length -= fileblocklength;
								}
							} while (extentEnumerator.MoveNext());
						}
						// print the rest of the guaranteed ranges
						if (sparseRange.Length != 0)
						{
							// Deallocated ranges that lie beyond the last extent.
							yield return sparseRange;
							while (deallocatedEnumerator.MoveNext())
							{
								yield return deallocatedEnumerator.Current;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Merges each range into the current run when it starts exactly at the run's end; any
		/// other range closes the run and starts a new one. Example: [0,4096), [4096,8192),
		/// [16384,20480) become [0,8192) and [16384,20480). Overlapping or out-of-order ranges are
		/// not merged.
		/// </summary>
		public IEnumerable<VssTrackerRange> FileChanges(String file)
		{
			Int64 blockOffset = 0, currentSize = 0;
			foreach (var b in FileCBTInternal(file))
			{
				Int64 nextOffset = b.Offset;
				if (nextOffset == blockOffset + currentSize)
				{
					currentSize += b.Length;
				}
				else
				{
					// The run is still empty, so a new one starts without yielding a zero-length
					// range.
					if (currentSize > 0)
					{
						yield return new VssTrackerRange(blockOffset, currentSize);
						currentSize = b.Length;
					}
					else
					{
						currentSize = b.Length;
					}
					blockOffset = nextOffset;
				}
			}
			if (currentSize > 0)
			{
				yield return new VssTrackerRange(blockOffset, currentSize);
			}
		}
		
		#endregion

		#region FileCBTBitmap
		
		/// <summary>
		/// Floor of log2 found by testing halves of the bit width in turn; e.g. 4096 takes the 8
		/// and 4 steps and returns 12.
		/// </summary>
		private static Int32 Log2(Int32 value)
		{
			int result = 0;
			if ((value & 0xFFFF0000) != 0) { result += 16; value >>= 16; }
			if ((value & 0x0000FF00) != 0) { result += 8; value >>= 8; }
			if ((value & 0x000000F0) != 0) { result += 4; value >>= 4; }
			if ((value & 0x0000000C) != 0) { result += 2; value >>= 2; }
			if ((value & 0x00000002) != 0) { result += 1; value >>= 1;}
			return result;
		}

		/// <summary>
		/// Returns one bit per granularity-sized chunk of the new snapshot's file, lowest bit first
		/// within each 64-bit word. A bit is set when any changed range touches that chunk. The
		/// granularity defaults to blockSize.
		/// </summary>
		public UInt64[] FileChangesBitmap(String file, Int32 granularity = 0)
		{
			if (granularity < 0)
				throw new ArgumentOutOfRangeException("granularity cannot be smaller than 0");
			if (granularity == 0)
			{
				granularity = (Int32)blockSize;
			}
			else
			{
				// x & (x-1) is zero only for powers of two, which makes the shift below exact.
				if ((granularity & (granularity - 1)) != 0)
					throw new Exception("granularity must be a power of 2");
				if (granularity < 4096 || granularity > 131072)
					throw new ArgumentOutOfRangeException("granularity must be between 4096 and 131072");
			}

			// offset >> shift gives the chunk index.
			Int32 shift = Log2(granularity);

			Int64 fileLength;

			// lock the file size so that bitarray is never larger than the actual size of the file
			using (SafeFileHandle fileHandle = NativeMethods.WindowsCreateFile(
				Path.Combine(vssToDeviceRoot, file.TrimStart('\\', '/')),
				NativeMethods.EFileAccess.GenericRead,
				NativeMethods.EFileShare.Read | NativeMethods.EFileShare.Write,
				IntPtr.Zero,
				NativeMethods.ECreationDisposition.OpenExisting,
				0,
				IntPtr.Zero))
			{
				if (fileHandle.IsInvalid)
					throw new Win32Exception(Marshal.GetLastWin32Error(), "error while opening file from current snapshot");

				// The new snapshot's file length caps both the array size and every range below.
				fileLength = NativeMethods.GetFileSize(fileHandle);
			}

			// Chunks are rounded up, then words are rounded up: 10 MiB at 65536 bytes gives 160
			// chunks and 3 words; an empty file gives an empty array.
			var bitArray = new UInt64[(fileLength / granularity + (fileLength % granularity == 0 ? 0 : 1) + 63) / 64];

			foreach (var range in FileChanges(file))
			{
				// Ranges starting at or past the end of the file are skipped; ranges that cross
				// the end are clipped.
				if (range.Length > 0 && range.Offset < fileLength)
				{
					// The minus one gives the offset of the last byte, so a range of 4096..12287
					// at granularity 4096 marks chunks 1 and 2.
					Int64 length = Math.Min(range.Length, fileLength - range.Offset) - 1;
					Int64 firstBlock = range.Offset >> shift;
					Int64 lastBlock = (range.Offset + length) >> shift;
					Int32 wordIndex1 = (Int32)(firstBlock >> 6), wordIndex2 = (Int32)(lastBlock >> 6);
					Int32 bitIndex1 = (Int32)(firstBlock & 63), bitIndex2 = (Int32)(lastBlock & 63);
					// startMask keeps bits bitIndex1..63 and endMask keeps bits 0..bitIndex2. The
					// double shift avoids a 64-bit shift, which C# would reduce to 0 and so leave
					// 1 rather than 0.
					UInt64 startMask = ~(((UInt64)1 << bitIndex1) - 1);
					UInt64 endMask = (((UInt64)1 << bitIndex2 << 1) - 1);
					if (wordIndex1 == wordIndex2)
					{
						bitArray[wordIndex1] |= startMask & endMask;
					}
					else
					{
						bitArray[wordIndex1] |= startMask;
						// Words strictly between the first and last word are fully covered.
						for (Int32 j = wordIndex1 + 1; j < wordIndex2; ++j)
						{
							bitArray[j] = 0xffffffffffffffff;
						}
						bitArray[wordIndex2] |= endMask;
					}
				}
			}
			return bitArray;
		}
		#endregion

		#region FindMismatches

		/// <summary>
		/// Walks both mapping sequences by cumulative plaintext position, comparing only blocks
		/// that start at the same position. A db1 block that matches in length, zero and inactive
		/// flags and, unless blank, a 16-byte checksum counts as proven equal. Gaps between proven
		/// blocks are yielded, followed by the tail up to maxsize. Example: maxsize 300 with only
		/// [100,200) proven yields [0,100) and [200,300).
		/// </summary>
		private static IEnumerable<VssTrackerRange> MappingDifferences(IEnumerable<VssTrackerMappingBlock> db1, IEnumerable<VssTrackerMappingBlock> db2, long maxsize)
		{
			Int64 pos1 = 0, pos2 = 0;
			Int64 unreported = 0;

			using (IEnumerator<VssTrackerMappingBlock> e1 = db1.GetEnumerator())
			using (IEnumerator<VssTrackerMappingBlock> e2 = db2.GetEnumerator())
			{
				for (;;)
				{
					VssTrackerMappingBlock b1 = default(VssTrackerMappingBlock);
					// The sequence that is behind, or both when level, takes its next block;
					// running out of either one ends the walk.
					if (pos1 <= pos2)
					{
						if (!e1.MoveNext())
							break;
						b1 = e1.Current;
					}

					VssTrackerMappingBlock b2 = default(VssTrackerMappingBlock);
					if (pos2 <= pos1)
					{
						if (!e2.MoveNext())
							break;
						b2 = e2.Current;
						pos2 = pos2 + b2.PlaintextLength;
					}
					// A zero length here means no db1 block was taken this round, or an empty one
					// was, so there is nothing to compare.
					if (b1.PlaintextLength == 0)
					{
						continue;
					}
					// pos2 already advanced when b2 was taken; pos1 advances here, after b1 is
					// known to be present.
					pos1 += b1.PlaintextLength;
					if (b2.PlaintextLength == 0)
					{
						continue;
					}
					if (b1.PlaintextLength != b2.PlaintextLength)
					{
						continue;
					}
					if (b1.IsZero != b2.IsZero)
					{
						continue;
					}
					if (b1.IsInactive != b2.IsInactive)
					{
						continue;
					}
					if (!b1.IsBlank && !NativeMethods.ArrayEquals(b1.PlaintextChecksum, b2.PlaintextChecksum, 16))
					{
						continue;
					}
					// Bytes between the last proven block and this one are still unproven.
					if (b1.OffsetInSource != unreported)
					{
						yield return new VssTrackerRange(unreported, b1.OffsetInSource - unreported);
					}
					unreported = b1.OffsetInSource + b1.PlaintextLength;
				}
			}
			if (unreported < maxsize)
			{
				yield return new VssTrackerRange(unreported, maxsize - unreported);
			}
		}

		/// <summary>
		/// Subtracts the change-tracking ranges from the unproven ranges and yields what is left.
		/// It walks both in one pass, so each is taken in increasing offset order. Example:
		/// unproven [0,100) with changed [40,60) gives [0,40) and [60,100).
		/// </summary>
		private static IEnumerable<VssTrackerRange> AreasToTest(IEnumerable<VssTrackerMappingBlock> db1, IEnumerable<VssTrackerMappingBlock> db2,
			long maxsize, IEnumerable<VssTrackerRange> cbt)
		{
			using (var mismatches = MappingDifferences(db1, db2, maxsize).GetEnumerator())
			{
				if (!mismatches.MoveNext())
				{
					yield break;
				}

				var r = mismatches.Current;
				using (var changes = cbt.GetEnumerator())
				{
					while (changes.MoveNext())
					{
						VssTrackerRange changed = changes.Current;
						Int64 stop = changed.Offset + changed.Length;
						Int64 r1stop = r.Offset + r.Length;
						while (r.Offset < stop)
						{
							if (r.Offset < changed.Offset)
							{
								// The unproven range ends before the change begins: yield it whole
								// and take the next one.
								if (r1stop <= changed.Offset)
								{
									yield return r;
									if (!mismatches.MoveNext())
									{
										yield break;
									}
									r = mismatches.Current;
									r1stop = r.Offset + r.Length;
									continue;
								}
								// Only the part before the change is yielded; the overlapping part
								// is dropped below.
								yield return new VssTrackerRange(r.Offset, changed.Offset - r.Offset);
							}

							if (r1stop > stop)
							{
								// Keeps the part after the change for the next changed range.
								r = new VssTrackerRange(stop, r1stop - stop);
							}
							else if (mismatches.MoveNext())
							{
								r = mismatches.Current;
							}
							else
							{
								yield break;
							}
							r1stop = r.Offset + r.Length;
						}
					}
				}
				// The current range, possibly trimmed, and every remaining one lie after the last
				// change.
				yield return r;
				while (mismatches.MoveNext())
				{
					yield return mismatches.Current;
				}
			}
		}


		/// <summary>
		/// Yields areas that the mapping data could not prove equal and that change tracking did
		/// not report but whose bytes still differ between the snapshots, each paired with its
		/// count of differing bits. Comparison stops at the shorter file's length.
		/// </summary>
		public IEnumerable<LannotoTuple<VssTrackerRange, Int64>> FindMismatches(
			Int64 maxSize,
			IEnumerable<VssTrackerMappingBlock> dbFrom, Guid vssFrom,
			IEnumerable<VssTrackerMappingBlock> dbTo, Guid vssTo,
			string fileSubPath)
		{
			if (fileSubPath == null) throw new ArgumentNullException("fileSubPath");
			fileSubPath = fileSubPath.TrimStart('\\', '/');

			String file1 = Path.Combine(vssFromDeviceRoot, fileSubPath);
			// Opened with Read sharing only, unlike the Read|Write sharing used for the change
			// scan.
			using (SafeFileHandle handle1 = NativeMethods.WindowsCreateFile(file1, NativeMethods.EFileAccess.GenericRead, NativeMethods.EFileShare.Read, IntPtr.Zero, NativeMethods.ECreationDisposition.OpenExisting, NativeMethods.EFileAttributes.Normal, IntPtr.Zero))
			{
				if (handle1.IsInvalid)
					throw new Exception("could not open " + file1);

				String file2 = Path.Combine(vssToDeviceRoot, fileSubPath);
				using (SafeFileHandle handle2 = NativeMethods.WindowsCreateFile(file2, NativeMethods.EFileAccess.GenericRead, NativeMethods.EFileShare.Read, IntPtr.Zero, NativeMethods.ECreationDisposition.OpenExisting, NativeMethods.EFileAttributes.Normal, IntPtr.Zero))
				{
					if (handle2.IsInvalid)
						throw new Exception("could not open " + file2);

					using (var stream1 = new FileStream(handle1, FileAccess.Read))
					using (var stream2 = new FileStream(handle2, FileAccess.Read))
					{
						// Bytes past the shorter file cannot be compared; the break below treats
						// ranges as arriving in increasing offset order.
						Int64 minSize = Math.Min(stream1.Length, stream2.Length);
						Byte[] buffer1 = new byte[1048576];
						Byte[] buffer2 = new byte[1048576];

						foreach (var range in AreasToTest(dbFrom, dbTo, maxSize, FileChanges(fileSubPath)))
						{
							if (range.Offset >= minSize)
								break;
							// Clips a range that crosses minSize.
							Int64 length = ((range.Offset + range.Length) <= minSize) ? range.Length : (minSize - range.Offset);
							Int64 read = 0;
							Int64 bitErrors = 0;
							// Both streams must start at the same offset for byte-for-byte
							// comparison.
							stream1.Position = stream2.Position = range.Offset;
							bool areEqual = true;
							do
							{
								read = Math.Min(length, buffer1.Length);
								Int32 count1 = stream1.ReadFull(buffer1, 0, (Int32)read);
								Int32 count2 = stream2.ReadFull(buffer2, 0, (Int32)read);
								// A short read on either side throws rather than comparing partial
								// data.
								if (count1 != read || count2 != read)
								{
									throw new Exception("could not read enough bytes");
								}
								// A quick equality check first; the per-byte bit count runs only
								// on chunks that differ, e.g. 0x0F against 0x03 adds 2.
								if (!NativeMethods.ArrayEquals(buffer1, buffer2, (Int32)read))
								{
									for (Int32 i = 0; i < read; ++i)
									{
										bitErrors += bitcounts[buffer1[i] ^ buffer2[i]];
									}
									areEqual = false;
								}
								length -= read;
							} while (length > 0);
							// bitErrors is summed over every chunk of the range, and only ranges
							// with at least one differing byte are yielded.
							if (!areEqual)
							{
								yield return LannotoTuple.Create(range, bitErrors);
							}
						}
					}
				}
			}
		}
		#endregion
	}
}
