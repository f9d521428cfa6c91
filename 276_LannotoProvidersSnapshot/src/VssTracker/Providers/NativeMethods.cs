/*
 * Wraps Win32 file, volume and device-control calls plus a native snapshot-tracking library, and
 * uses them to identify files, find a shadow copy's device root through WMI, read cluster sizes
 * and map a file's clusters into logical extents. GetClusterInfo opens the snapshot volume,
 * requires a zero retrieval pointer base, and tries the NTFS volume query before falling back to
 * per-file integrity information. The cluster size and pointer base it returns are the inputs
 * GetFileLogicalExtents needs. That method merges two forward-only streams, the file's retrieval
 * pointers and its allocated ranges, into extents that pair virtual and physical lengths.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Lannoto.Providers.Snapshot.VssTracker.Data;
using Microsoft.Win32.SafeHandles;
using System.Collections.Generic;
using System.Management;

namespace Lannoto.Providers.Snapshot.VssTracker.Providers
{
    /// <summary>
    /// Holds the P/Invoke declarations, the native layouts they fill, and the managed helpers built
    /// on them; every member is static, so no state is shared between calls.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Members take implicit values from 0 upward and must stay in native order: FileIdInfo is
        /// 18, and inserting or reordering an entry before it would make GetFileIdentifier ask for
        /// a different information class.
        /// </summary>
        internal enum FILE_INFO_BY_HANDLE_CLASS
        {
            FileBasicInfo,
            FileStandardInfo,
            FileNameInfo,
            FileRenameInfo,
            FileDispositionInfo,
            FileAllocationInfo,
            FileEndOfFileInfo,
            FileStreamInfo,
            FileCompressionInfo,
            FileAttributeTagInfo,
            FileIdBothDirectoryInfo,
            FileIdBothDirectoryRestartInfo,
            FileIoPriorityHintInfo,
            FileRemoteProtocolInfo,
            FileFullDirectoryInfo,
            FileFullDirectoryRestartInfo,
            FileStorageInfo,
            FileAlignmentInfo,
            FileIdInfo,
            FileIdExtdDirectoryInfo,
            FileIdExtdDirectoryRestartInfo
        }

        /// <summary>
        /// Splits a 64-bit file time into low and high halves; as a struct without an explicit
        /// layout attribute it is laid out sequentially, matching the native field order.
        /// </summary>
        private struct FILETIME
        {
            public uint fileTimeLow;
            public uint fileTimeHigh;

        }

        /// <summary>
        /// Filled by GetFileInformationByHandle; only the volume serial number and the two file
        /// index halves are read, but every field must stay in place so the native writer's offsets
        /// match.
        /// </summary>
        private struct BY_HANDLE_FILE_INFORMATION
        {
            public uint dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public uint dwVolumeSerialNumber;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint nNumberOfLinks;
            public uint nFileIndexHigh;
            public uint nFileIndexLow;
        }

        /// <summary>
        /// Writes into a caller-supplied buffer whose byte size must match the requested class;
        /// GetFileIdentifier passes a FILE_ID_INFO on the stack.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        private static unsafe extern bool GetFileInformationByHandleEx(
            SafeFileHandle hDevice,
            FILE_INFO_BY_HANDLE_CLASS FileInformationClass,
            void* lpFileInformation,
            uint dwBufferSize);

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        private static unsafe extern bool GetFileInformationByHandle(
            SafeFileHandle hDevice,
            BY_HANDLE_FILE_INFORMATION* lpFileInformation);

        /// <summary>
        /// Strings are marshaled as ANSI through LPStr; the handle comes back through the out
        /// parameter and the outcome through the returned VssTrackerErrorCode.
        /// </summary>
        [DllImport("vsstracker.dll", EntryPoint = "Init", CharSet = CharSet.Ansi)]
        internal static extern VssTrackerErrorCode VssTrackerInit(
            [Out] out IntPtr handle,
            [MarshalAs(UnmanagedType.LPStr)] string volume,
            [MarshalAs(UnmanagedType.LPStr)] string from,
            [MarshalAs(UnmanagedType.LPStr)] string to,
            UInt64 blockSize,
            VssTrackerFlags flags);

        /// <summary>
        /// The size is passed by reference, so the native side can read and update it around the
        /// buffer pointed to by data.
        /// </summary>
        [DllImport("vsstracker.dll", EntryPoint = "GetDiffBitmap", CharSet = CharSet.Ansi)]
        internal static extern unsafe VssTrackerErrorCode VssTrackerGetDiffBitmap(
            IntPtr handle,
            void* data,
            ref UInt64 size);

        /// <summary>
        /// diffStrict uses default bool marshaling, which passes a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("vsstracker.dll", EntryPoint = "GetBlock", CharSet = CharSet.Ansi)]
        internal static extern VssTrackerErrorCode VssTrackerGetBlock(
            IntPtr handle,
            ref Byte[] data,
            ref UInt64 size,
            out UInt64 blockNumber,
            bool diffStrict);

        [DllImport("vsstracker.dll", EntryPoint = "FreeHandle", CharSet = CharSet.Ansi)]
        internal static extern void VssTrackerFreeHandle(IntPtr handle);

        /// <summary>
        /// filePath has no MarshalAs attribute, so CharSet.Ansi makes it an ANSI string like the
        /// other tracker imports.
        /// </summary>
        [DllImport("vsstracker.dll", EntryPoint = "GetFileChangesMap", CharSet = CharSet.Ansi)]
        internal static extern unsafe VssTrackerErrorCode VssTrackerGetFileChangesMap(
            IntPtr handle,
            string filePath,
            void* data,
            ref UInt64 size);

        /// <summary>
        /// Returns a SafeFileHandle whose IsInvalid is true on failure; GetClusterInfo checks it
        /// before issuing any control code.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFileHandle WindowsCreateFile(
            string lpFileName,
            [MarshalAs(UnmanagedType.U4)] EFileAccess dwDesiredAccess,
            [MarshalAs(UnmanagedType.U4)] EFileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            [MarshalAs(UnmanagedType.U4)] ECreationDisposition dwCreationDisposition,
            [MarshalAs(UnmanagedType.U4)] EFileAttributes dwFlagsAndAttributes,
            IntPtr hTemplateFile
            );


        [Flags]
        internal enum EFileAccess : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
            GenericExecute = 0x20000000,
            GenericAll = 0x10000000,
        }

        [Flags]
        internal enum EFileShare : uint
        {
            None = 0x00000000,
            Read = 0x00000001,
            Write = 0x00000002,
            Delete = 0x00000004,
        }

        internal enum ECreationDisposition : uint
        {
            New = 1,
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4,
            TruncateExisting = 5,
        }

        [Flags]
        internal enum EFileAttributes : uint
        {
            Readonly = 0x00000001,
            Hidden = 0x00000002,
            System = 0x00000004,
            Directory = 0x00000010,
            Archive = 0x00000020,
            Device = 0x00000040,
            Normal = 0x00000080,
            Temporary = 0x00000100,
            SparseFile = 0x00000200,
            ReparsePoint = 0x00000400,
            Compressed = 0x00000800,
            Offline = 0x00001000,
            NotContentIndexed = 0x00002000,
            Encrypted = 0x00004000,
            Write_Through = 0x80000000,
            Overlapped = 0x40000000,
            NoBuffering = 0x20000000,
            RandomAccess = 0x10000000,
            SequentialScan = 0x08000000,
            DeleteOnClose = 0x04000000,
            BackupSemantics = 0x02000000,
            PosixSemantics = 0x01000000,
            OpenReparsePoint = 0x00200000,
            OpenNoRecall = 0x00100000,
            FirstPipeInstance = 0x00080000
        }

        /// <summary>
        /// Passing null for lpOverlapped makes every call here synchronous; all callers pass stack
        /// or local buffers together with their exact sizes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Auto)]
        internal static extern unsafe bool DeviceIoControl(
            SafeFileHandle hDevice,
            [MarshalAs(UnmanagedType.U4)] IoControlCode dwIoControlCode,
            void* lpInBuffer,
            uint nInBufferSize,
            void* lpOutBuffer,
            uint nOutBufferSize,
            uint* lpBytesReturned,
            void* lpOverlapped);

        /// <summary>
        /// The pointer receives the whole 64-bit file size despite the parameter name.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static unsafe extern bool GetFileSizeEx(SafeFileHandle hFile, long* pFileSizeHigh);

        /// <summary>
        /// On failure the native call returns all bits set, which this signature turns into a
        /// FileAttributes value with every flag set, so a flag test alone cannot tell failure from
        /// success.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return:MarshalAs(UnmanagedType.U4)]
        public static extern FileAttributes GetFileAttributes(string lpFileName);

        /// <summary>
        /// Layout of 2+2+4+4+4 = 16 bytes; GetReFSClusterSize reads only ClusterSizeInBytes.
        /// </summary>
        private struct FSCTL_GET_INTEGRITY_INFORMATION_BUFFER
        {
            public ushort ChecksumAlgorithm;
            public ushort Reserved;
            public uint Flags;
            public uint ChecksumChunkSizeInBytes;
            public uint ClusterSizeInBytes;
        };

        /// <summary>
        /// The values are the control codes passed straight to DeviceIoControl, marshaled as a
        /// 4-byte unsigned integer.
        /// </summary>
        internal enum IoControlCode
        {
            FSCTL_GET_NTFS_VOLUME_DATA = 589924,
            FSCTL_GET_RETRIEVAL_POINTERS = 589939,
            FSCTL_QUERY_ALLOCATED_RANGES = 606415,
            FSCTL_SET_SPARSE = 590020,
            FSCTL_SET_ZERO_DATA = 622792,
            FSCTL_GET_INTEGRITY_INFORMATION = 590460,
            FSCTL_GET_RETRIEVAL_POINTER_BASE = 590388
        }

        /// <summary>
        /// Five longs, four uints and five more longs give sizeof 96 bytes, the output size passed
        /// to the NTFS volume query; only BytesPerCluster is read.
        /// </summary>
        private struct NTFS_VOLUME_DATA_BUFFER
        {
            public readonly long VolumeSerialNumber;
            public readonly long NumberSectors;
            public readonly long TotalClusters;
            public readonly long FreeClusters;
            public readonly long TotalReserved;
            public readonly uint BytesPerSector;
            public readonly uint BytesPerCluster;
            public readonly uint BytesPerFileRecordSegment;
            public readonly uint ClustersPerFileRecordSegment;
            public readonly long MftValidDataLength;
            public readonly long MftStartLcn;
            public readonly long Mft2StartLcn;
            public readonly long MftZoneStart;
            public readonly long MftZoneEnd;
        }

        /// <summary>
        /// Prefers the 128-bit identifier from FileIdInfo and splits its 16 bytes into two UInt64
        /// values read in native byte order. When that query fails with error 87 it falls back to
        /// the older call and builds a 64-bit index as (high &lt;&lt; 32) | low, with 0 as the
        /// second part; for example high 1 and low 2 give 0x100000002. Any other failure throws
        /// Win32Exception.
        /// </summary>
        public static SystemFileIdentifier GetFileIdentifier(SafeFileHandle handle)
        {
            FILE_ID_INFO id;
            unsafe
            {
                if (!GetFileInformationByHandleEx(handle, FILE_INFO_BY_HANDLE_CLASS.FileIdInfo, &id, (uint)sizeof(FILE_ID_INFO)))
                {
                    int err = Marshal.GetLastWin32Error();

                    if (err == 87)
                    {
                        BY_HANDLE_FILE_INFORMATION info;
                        if (!GetFileInformationByHandle(handle, &info))
                        {
                            throw new Win32Exception(Marshal.GetLastWin32Error(), "failed to get file id information");
                        }
                        return new SystemFileIdentifier(info.dwVolumeSerialNumber, ((ulong)info.nFileIndexHigh << 32) | info.nFileIndexLow, 0);
                    }
                    else
                    {
                        throw new Win32Exception(err, "failed to get file id information");
                    }
                }
                else
                {
                    //note: needs to be fixed if struct is changed
                    byte* ptr = id.FileId;
                    return new SystemFileIdentifier(id.VolumeSerialNumber, *((UInt64*)ptr), *((UInt64*)(ptr+8)));
                }
            }
        }

        /// <summary>
        /// Finds the device object in the VSS snapshot given its ID.
        /// </summary>
        /// <param name="snapshotID">ID of the VSS snapshot in which to search.</param>
        /// <returns>Device object path root of the VSS snapshot, or null if not found.</returns>
        /// <remarks>The snapshot must exist on the local computer (the service doesn’t scan on remote computers), and the snapshot may no longer be known (deleted or not yet committed).</remarks>
        public static string GetVssDeviceRoot(Guid snapshotID)
        {
            // Format "B" renders the GUID in braces, which is the form compared against the ID
            // property in the WQL filter.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("SELECT * FROM Win32_ShadowCopy WHERE ID = \"" + snapshotID.ToString("B") + "\"")))
            {
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    // Returns the DeviceObject of the first match; the using blocks still dispose
                    // the collection and searcher on this early return, and null is returned when
                    // the query yields nothing.
                    foreach (ManagementObject shadow in collection)
                    {
                        return (string)shadow.Properties["DeviceObject"].Value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Splits an absolute file path in a VSS snapshot into the device root and file root.
        /// </summary>
        /// <param name="snapshotId">ID of the VSS snapshot in which to search.</param>
        /// <param name="vssFilePath">Full path of the file on a VSS snapshot, including the device root (e.g. C:\...\GLOBALROOT\Device\HarddiskVolumeShadowCopyxx\path).</param>
        /// <param name="deviceRoot">Device object path root of the VSS snapshot, or null if not found.</param>
        /// <param name="relativePath">Path of the file, relative to the device root (e.g. path).</param>
        /// <exception cref="System.ArgumentException">Thrown if the <paramref name="vssFilePath" /> is not relative to the snapshot returned by <see cref="GetVssDeviceRoot"/>.</exception>
        public static void SplitVssFilePath(Guid snapshotId, string vssFilePath, out string deviceRoot, out string relativePath)
        {
            deviceRoot = GetVssDeviceRoot(snapshotId);
            if (vssFilePath.StartsWith(deviceRoot))
            {
                relativePath = vssFilePath.Substring(deviceRoot.Length);
            }
            else
            {
                throw new ArgumentException("Path '" + vssFilePath + "' is not relative to device root '" + deviceRoot + "'");
            }
        }

        /// <summary>
        /// Compares the first length bytes in 8-byte words, then one 4-, 2- and 1-byte tail step
        /// each chosen by a bit of length; for length 15 that is one long, one int, one short and
        /// one byte, 8+4+2+1. The same reference, including two nulls, returns true before length
        /// is validated, and length 0 returns true.
        /// </summary>
        internal static unsafe bool ArrayEquals(byte[] a1, byte[] a2, int length)
        {
            if (a1 == a2)
            {
                return true;
            }
            if (a1 == null || a2 == null)
            {
                return false;
            }
            if (length < 0 || (a1.Length < length) || (a2.Length < length))
            {
                throw new ArgumentException("parameter length is invalid");
            }
            fixed (byte* p1 = a1, p2 = a2)
            {
                byte* d1 = p1;
                byte* d2 = p2;

                int i = 0;
                while (i < (length / 8))
                {
                    if (*((long*)d1) != *((long*)d2))
                    {
                        return false;
                    }

                    i++;
                    d1 += 8;
                    d2 += 8;
                }

                // After the loop fewer than 8 bytes remain, so the low three bits of length say
                // exactly which tail widths are still uncompared.
                if ((length & 4) != 0)
                {
                    if (*((int*)d1) != *((int*)d2))
                    {
                        return false;
                    }

                    d1 += 4;
                    d2 += 4;
                }

                if ((length & 2) != 0)
                {
                    if (*((short*)d1) != *((short*)d2))
                    {
                        return false;
                    }

                    d1 += 2;
                    d2 += 2;
                }

                if ((length & 1) != 0)
                {
                    if (*d1 != *d2)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Only the NTFS volume query can set pointerbase, and it is always 0 because
        /// CheckPointerBase throws otherwise. Any exception from the NTFS query is swallowed, and
        /// the cluster size is then read per file from the integrity information of toFileHandle,
        /// after the volume handle has already been disposed.
        /// </summary>
        public static void GetClusterInfo(string vssToDeviceRoot, out int bytespercluster, out long pointerbase, SafeFileHandle toFileHandle, SafeFileHandle fromFileHandle = null)
        {
            using (SafeFileHandle hDevice = WindowsCreateFile(vssToDeviceRoot,
                EFileAccess.GenericRead,
                EFileShare.Read | EFileShare.Write,
                IntPtr.Zero, ECreationDisposition.OpenExisting, 0, IntPtr.Zero))
            {
                if (hDevice.IsInvalid)
                {
                    throw new Exception("Failed to open volume at " + vssToDeviceRoot);
                }

                // Runs before either cluster-size path, so a volume whose retrieval pointer base
                // is not zero fails here whichever file system answers.
                CheckPointerBase(hDevice);
                pointerbase = 0;

                try
                {
                    GetNTFSClusterSize(hDevice, out bytespercluster);
                    return;
                }
                catch
                {
                }
            }

            GetReFSClusterSize(toFileHandle, out bytespercluster);
            // When both snapshot files are given, their cluster sizes must be equal, because the
            // extents of both are computed with a single bytespercluster.
            if (fromFileHandle != null)
            {
                int otherClusterSize;
                GetReFSClusterSize(fromFileHandle, out otherClusterSize);
                if (otherClusterSize != bytespercluster)
                {
                    throw new Exception("ReFS cluster size does not match between snapshots");
                }
            }

        }

        /// <summary>
        /// Reads the retrieval pointer base into one stack long (8 bytes); a nonzero base throws
        /// instead of being returned, so extent offsets can be used without adding a base.
        /// </summary>
        private static unsafe void CheckPointerBase(SafeFileHandle hDevice)
        {
            if (hDevice.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "error while opening volume");
            }

            var ptr = stackalloc long[1];

            uint bytesReturned;
            if (!DeviceIoControl(hDevice, IoControlCode.FSCTL_GET_RETRIEVAL_POINTER_BASE, null, 0, ptr, 8, &bytesReturned, null))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "An error occurred while fetching retrieval pointers base");
            }
            if (*ptr != 0)
            {
                throw new Exception("RETRIEVAL_POINTER_BASE != 0");
            }
        }

        /// <summary>
        /// The query fills the whole 96-byte buffer; a failure throws Win32Exception, which
        /// GetClusterInfo catches to switch to the ReFS path.
        /// </summary>
        private static unsafe void GetNTFSClusterSize(SafeFileHandle hDevice, out int bytespercluster)
        {
            uint bytesReturned;
            NTFS_VOLUME_DATA_BUFFER volumeData = new NTFS_VOLUME_DATA_BUFFER();
            if (!DeviceIoControl(hDevice, IoControlCode.FSCTL_GET_NTFS_VOLUME_DATA,
                        null, 0, &volumeData, (uint)sizeof(NTFS_VOLUME_DATA_BUFFER), &bytesReturned, null))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "An error occurred while fetching ntfs cluster length");
            }
            bytespercluster = (int)volumeData.BytesPerCluster;
        }

        /// <summary>
        /// The control code is sent to a file handle, not the volume, so the cluster size comes
        /// from the file's own integrity information.
        /// </summary>
        private static unsafe void GetReFSClusterSize(SafeFileHandle fileHandle, out int bytespercluster)
        {
            FSCTL_GET_INTEGRITY_INFORMATION_BUFFER integrintyInfo;
            uint bytesReturned;
            if (!DeviceIoControl(fileHandle, IoControlCode.FSCTL_GET_INTEGRITY_INFORMATION,
                        null, 0, &integrintyInfo, (uint)sizeof(FSCTL_GET_INTEGRITY_INFORMATION_BUFFER), &bytesReturned, null))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "An error occurred while fetching ReFS cluster length");
            }

            bytespercluster = (int)integrintyInfo.ClusterSizeInBytes;
        }

        /// <summary>
        /// Returns the 64-bit size, or throws Win32Exception with the last error when the query
        /// fails.
        /// </summary>
        internal static unsafe long GetFileSize(SafeFileHandle hFile)
        {
            long size;

            if (GetFileSizeEx(hFile, &size))
            {
                return size;
            }
            throw new Win32Exception(Marshal.GetLastWin32Error(),"failed to get file size");
        }

        /// <summary>
        /// Lazily yields logical extents. A pending extent is kept in uncommittedExtent and emitted
        /// only when the next allocated extent arrives or the input ends, because later unallocated
        /// extents may still lengthen its virtual size. PhysicalLength 0 marks that nothing is
        /// pending.
        /// </summary>
        internal static IEnumerable<LogicalFileExtent> GetFileLogicalExtents(SafeFileHandle fileHandle, int bytespercluster, long pointerbase)
        {
            // One compression unit is 16 clusters; with 4096-byte clusters it spans 65536 bytes.
            int compressionUnitSize = bytespercluster * 0x10;

            using (IEnumerator<PhysicalFileExtent> extentsEnumerator = new RetrievalPointersEnumerable(fileHandle, bytespercluster, pointerbase).GetEnumerator())
            {
                // With no retrieval pointers at all the file has no clusters of its own, so the
                // whole size is reported with physical offset and length -1, and an empty file
                // yields nothing.
                if (!extentsEnumerator.MoveNext())
                {
                    if (NativeMethods.GetFileSize(fileHandle) != 0)
                    {
                        yield return new LogicalFileExtent(0, NativeMethods.GetFileSize(fileHandle), -1, -1); // uncommitted resident attribute
                    }
                    yield break;
                }

                LogicalFileExtent uncommittedExtent = new LogicalFileExtent();

                // A default range with Length 0 is the cursor's end marker; both loops below test
                // Length != 0 before using it.
                using (IEnumerator<VssTrackerRange> rangesEnumerator = new AllocatedRangesEnumerable(fileHandle).GetEnumerator())
                {
                    VssTrackerRange range;
                    if (!rangesEnumerator.MoveNext())
                    {
                        range = default(VssTrackerRange);
                    }
                    else
                    {
                        range = rangesEnumerator.Current;
                    }

                    // Each pass handles the current physical extent; a do-while is used because
                    // the first MoveNext was already consumed by the emptiness check above.
                    do
                    {
                        var extent = extentsEnumerator.Current;
                        if (extent.IsAllocated)
                        {
                            // commit the previous extent
                            if (uncommittedExtent.PhysicalLength != 0)
                            {
                                yield return uncommittedExtent;
                            }
                            uncommittedExtent = new LogicalFileExtent(extent.VirtualOffset, extent.Length, extent.PhysicalOffset, extent.Length);
                            // Inside a do-while, continue jumps to the MoveNext condition, so the
                            // next extent is still fetched.
                            continue;
                        }

                        // Skips allocated ranges that end at or before this extent. The cursor
                        // only moves forward, so matching holds only when both sequences come in
                        // ascending offset order.
                        while (range.Length != 0 && (range.Offset + range.Length <= extent.VirtualOffset))
                        {
                            if (!rangesEnumerator.MoveNext())
                            {
                                range = default(VssTrackerRange);
                            }
                            else
                            {
                                range = rangesEnumerator.Current;
                            }
                        }

                        // An unallocated extent that starts inside an allocated range belongs to a
                        // compressed unit; one outside every range is a sparse hole and is dropped
                        // without touching the pending extent.
                        if (range.Length != 0 && (extent.VirtualOffset >= range.Offset))
                        {
                            // in sparse or compressed file, detect compression unit boundaries to exclude them from output
                            // use only start of extent
                            long cuIndex = extent.VirtualOffset / compressionUnitSize;
                            long cuStartOffset = cuIndex * compressionUnitSize;
                            // The unit's end is cut to the end of this extent and of the allocated
                            // range. For an extent at 98304 of length 32768 in range [0, 131072)
                            // with 65536-byte units, cuIndex is 1, cuStartOffset 65536 and
                            // cuEndOffset 131072.
                            long cuEndOffset = Math.Min(Math.Min(cuStartOffset + compressionUnitSize, extent.VirtualOffset + extent.Length), range.Offset + range.Length);

                            // multiple extents might follow before exiting the CU
                            if (uncommittedExtent.PhysicalLength == 0)
                            {
                                // An unallocated run inside an allocated range must follow an
                                // allocated extent that holds its unit's data, so with nothing
                                // pending there is no data to attach it to.
                                throw new Exception();
                            }

                            // A pending extent that started before this unit is split at the unit
                            // start. Pending (0, 98304, P) with cuStartOffset 65536 emits (0,
                            // 65536, P, 65536) and keeps (65536, 32768, P+65536, 32768), whose
                            // virtual length the next step widens to 65536 while its physical
                            // length stays 32768.
                            if (uncommittedExtent.VirtualOffset < cuStartOffset)
                            {
                                long pLength = cuStartOffset - uncommittedExtent.VirtualOffset;
                                long cLength = uncommittedExtent.VirtualOffset + uncommittedExtent.VirtualLength - cuStartOffset;
                                uncommittedExtent.VirtualLength = pLength;
                                uncommittedExtent.PhysicalLength = pLength;
                                yield return uncommittedExtent;
                                uncommittedExtent = new LogicalFileExtent(cuStartOffset, cLength, uncommittedExtent.PhysicalOffset + pLength, cLength);
                            }

                            // length will be fixed by next extent
                            uncommittedExtent.VirtualLength = cuEndOffset - uncommittedExtent.VirtualOffset;
                        }

                    } while (extentsEnumerator.MoveNext());
                }

                // Emits the last pending extent once both enumerators are exhausted.
                if (uncommittedExtent.PhysicalLength != 0)
                {
                    yield return uncommittedExtent;
                }
            }
        }

        /// <summary>
        /// Eight bytes of volume serial number followed by a 16-byte fixed buffer give sizeof 24,
        /// the size GetFileIdentifier passes.
        /// </summary>
        private unsafe struct FILE_ID_INFO
        {
            public ulong VolumeSerialNumber;
            public fixed byte FileId[16];
        }

        /// <summary>
        /// Describes a byte range by its start offset and the first offset past the zeroed range.
        /// </summary>
        public struct FILE_ZERO_DATA_INFORMATION
        {
            public Int64 FileOffset;
            public Int64 BeyondFinalZero;
        }
    }

}
