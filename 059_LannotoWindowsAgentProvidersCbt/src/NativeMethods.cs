/*
 * Declares the Win32 and vsstracker.dll entry points this provider calls, along with helpers built
 * on them. The struct and enum declarations mirror Windows layouts and values so they can be
 * passed by pointer to DeviceIoControl and to the file-information calls. The helpers resolve a
 * shadow copy's device path through WMI, split a snapshot path against that path, compare byte
 * arrays, read a file size, and find the cluster size. GetClusterInfo opens the snapshot volume,
 * requires a zero retrieval pointer base, tries the NTFS volume query, and on failure falls back
 * to the ReFS integrity query on the file handles.
 */
namespace Lannoto.WindowsAgent.Providers.Cbt
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Management;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;
    using Lannoto.WindowsAgent.Contracts.Data.Cbt;

    internal static class NativeMethods
    {
        /// <summary>
        /// Takes a raw pointer so callers can pass a stack struct whose size matches dwBufferSize.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern unsafe bool GetFileInformationByHandleEx(SafeFileHandle hDevice, FILE_INFO_BY_HANDLE_CLASS FileInformationClass, void* lpFileInformation, uint dwBufferSize);

        //
        // https://docs.microsoft.com/en-us/windows/desktop/api/fileapi/ns-fileapi-_by_handle_file_information
        //
        private struct BY_HANDLE_FILE_INFORMATION
        {
            public uint dwFileAttributes;

            public FILETIME ftCreationTime;

            public FILETIME ftLastAccessTime;

            public FILETIME ftLastWriteTime;

            public uint dwVolumeSerialNumber;

            /// <summary>
            /// The 64-bit file size is split in two: size = (nFileSizeHigh &lt;&lt; 32) |
            /// nFileSizeLow.
            /// </summary>
            public uint nFileSizeHigh;

            public uint nFileSizeLow;

            public uint nNumberOfLinks;

            public uint nFileIndexHigh;

            public uint nFileIndexLow;
        }

        /// <summary>
        /// The two 32-bit halves of a 64-bit FILETIME, declared as uints so the containing struct
        /// keeps the Win32 field sizes and order.
        /// </summary>
        private struct FILETIME
        {
            public uint fileTimeLow;

            public uint fileTimeHigh;
        }

        /// <summary>
        /// Declared unsafe because of the fixed 16-byte buffer, which keeps the identifier inline
        /// so the struct can be passed by pointer.
        /// </summary>
        private unsafe struct FILE_ID_INFO
        {
            public ulong VolumeSerialNumber;

            public fixed byte FileId[16];
        }

        /// <summary>
        /// Input for FSCTL_SET_ZERO_DATA, describing the range from FileOffset up to, but not
        /// including, BeyondFinalZero.
        /// </summary>
        public struct FILE_ZERO_DATA_INFORMATION
        {
            public long FileOffset;

            public long BeyondFinalZero;
        }

        /// <summary>
        /// Output of FSCTL_GET_INTEGRITY_INFORMATION; GetReFSClusterSize reads ClusterSizeInBytes
        /// from it.
        /// </summary>
        private struct FSCTL_GET_INTEGRITY_INFORMATION_BUFFER
        {
            public ushort ChecksumAlgorithm;

            public ushort Reserved;

            public uint Flags;

            public uint ChecksumChunkSizeInBytes;

            public uint ClusterSizeInBytes;
        }

        /// <summary>
        /// Output of FSCTL_GET_NTFS_VOLUME_DATA. The fields must keep this order and these types,
        /// because the system fills them by offset.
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
        /// CreateFile creation dispositions; GetClusterInfo uses OpenExisting.
        /// </summary>
        internal enum ECreationDisposition : uint
        {
            New = 1,
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4,
            TruncateExisting = 5,
        }

        /// <summary>
        /// Generic access rights for CreateFile's access mask; the Flags attribute allows them to
        /// be combined.
        /// </summary>
        [Flags]
        internal enum EFileAccess : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
            GenericExecute = 0x20000000,
            GenericAll = 0x10000000,
        }

        /// <summary>
        /// File attributes in the low bits and CreateFile flags in the high bits share one mask,
        /// matching dwFlagsAndAttributes.
        /// </summary>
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
            FirstPipeInstance = 0x00080000,
        }

        /// <summary>
        /// Share modes; GetClusterInfo combines Read and Write so that other handles to the volume
        /// can still read and write while it is open.
        /// </summary>
        [Flags]
        internal enum EFileShare : uint
        {
            None = 0x00000000,
            Read = 0x00000001,
            Write = 0x00000002,
            Delete = 0x00000004,
        }

        /// <summary>
        /// These values must match the Windows FILE_INFO_BY_HANDLE_CLASS ordinals, because they are
        /// passed through unchanged.
        /// </summary>
        internal enum FILE_INFO_BY_HANDLE_CLASS
        {
            FileBasicInfo = 0,
            FileStandardInfo = 1,
            FileNameInfo = 2,
            FileRenameInfo = 3,
            FileDispositionInfo = 4,
            FileAllocationInfo = 5,
            FileEndOfFileInfo = 6,
            FileStreamInfo = 7,
            FileCompressionInfo = 8,
            FileAttributeTagInfo = 9,
            FileIdBothDirectoryInfo = 10,
            FileIdBothDirectoryRestartInfo = 11,
            FileIoPriorityHintInfo = 12,
            FileRemoteProtocolInfo = 13,
            FileFullDirectoryInfo = 14,
            FileFullDirectoryRestartInfo = 15,
            FileStorageInfo = 16,
            FileAlignmentInfo = 17,
            FileIdInfo = 18,
            FileIdExtdDirectoryInfo = 19,
            FileIdExtdDirectoryRestartInfo = 20,
        }

        /// <summary>
        /// Control codes for DeviceIoControl's dwIoControlCode, marshalled as a 32-bit unsigned
        /// value.
        /// </summary>
        internal enum IoControlCode
        {
            FSCTL_GET_NTFS_VOLUME_DATA = 0x00090064,
            FSCTL_GET_RETRIEVAL_POINTERS = 0x00090073,
            FSCTL_GET_RETRIEVAL_POINTER_BASE = 0x00090234,
            FSCTL_QUERY_ALLOCATED_RANGES = 0x000940CF,
            FSCTL_SET_SPARSE = 0x000900C4,
            FSCTL_SET_ZERO_DATA = 0x000980C8,
            FSCTL_GET_INTEGRITY_INFORMATION = 0x0009027C,
        }

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern unsafe bool GetFileInformationByHandle(SafeFileHandle hDevice, BY_HANDLE_FILE_INFORMATION* lpFileInformation);

        /// <summary>
        /// Volume and snapshot arguments are marshalled as ANSI strings.
        /// </summary>
        [DllImport("vsstracker.dll", EntryPoint = "Init", CharSet = CharSet.Ansi)]
        internal static extern VssTrackerErrorCode VssTrackerInit(out IntPtr handle, string volume, string from, string to, ulong blockSize, VssTrackerFlags flags);

        /// <summary>
        /// size is passed by reference, so the native side can both read it and change it.
        /// </summary>
        [DllImport("vsstracker.dll", EntryPoint = "GetDiffBitmap", CharSet = CharSet.Ansi)]
        internal static extern unsafe VssTrackerErrorCode VssTrackerGetDiffBitmap(IntPtr handle, void* data, ref ulong size);

        [DllImport("vsstracker.dll", EntryPoint = "GetBlock", CharSet = CharSet.Ansi)]
        internal static extern VssTrackerErrorCode VssTrackerGetBlock(IntPtr handle, ref byte[] data, ref ulong size, out ulong blockNumber, bool diffStrict);

        [DllImport("vsstracker.dll", EntryPoint = "FreeHandle", CharSet = CharSet.Ansi)]
        internal static extern void VssTrackerFreeHandle(IntPtr handle);

        [DllImport("vsstracker.dll", EntryPoint = "GetFileChangesMap", CharSet = CharSet.Ansi)]
        internal static extern unsafe VssTrackerErrorCode VssTrackerGetFileChangesMap(IntPtr handle, string filePath, void* data, ref ulong size);

        /// <summary>
        /// Calls CreateFileW. On failure the returned handle's IsInvalid is true, and SetLastError
        /// makes the error code available to Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFileHandle WindowsCreateFile(
            string lpFileName,
            EFileAccess dwDesiredAccess,
            EFileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            ECreationDisposition dwCreationDisposition,
            EFileAttributes dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// Pointer parameters let callers pass pinned arrays or stack structs. SetLastError makes
        /// Marshal.GetLastWin32Error valid after a false return, and the callers here use it to
        /// build their Win32Exception.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern unsafe bool DeviceIoControl(
            SafeFileHandle hDevice,
            [MarshalAs(UnmanagedType.U4)] IoControlCode dwIoControlCode,
            void* lpInBuffer,
            uint nInBufferSize,
            void* lpOutBuffer,
            uint nOutBufferSize,
            out uint lpBytesReturned,
            void* lpOverlapped);

        /// <summary>
        /// The pointer receives the whole 64-bit size, not only a high part.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool GetFileSizeEx(SafeFileHandle hFile, long* pFileSizeHigh);

        /// <summary>
        /// Retrieves attributes for the specified file or directory.
        /// </summary>
        /// <param name="lpFileName">The name of the file or directory.
        /// In the ANSI version of
        /// this function, the name is limited to MAX_PATH characters.
        /// To extend this limit to 32,767 wide characters
        /// call the Unicode version of the function and prepend
        /// "\\?\" to the path.</param>
        /// <returns>
        /// If the function succeeds,
        /// the return value contains the attributes of the specified file or directory.
        /// If the function fails, the return value is INVALID_FILE_ATTRIBUTES.
        /// To get extended error information, call the GetLastError function</returns>
        [DllImport("kernel32.dll", EntryPoint = "GetFileAttributesW", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern FileAttributes GetFileAttributes(string lpFileName);

        /// <summary>
        /// Queries WMI Win32_ShadowCopy for the snapshot whose ID equals the GUID in braced "B"
        /// format, and returns the DeviceObject of the first match. With no match, the loop body
        /// never runs and null is returned.
        /// </summary>
        public static string GetVssDeviceRoot(Guid snapshotID)
        {
            var query = new SelectQuery($"SELECT * FROM Win32_ShadowCopy WHERE ID = \"{snapshotID.ToString("B")}\"");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                using (var queryCollection = searcher.Get())
                {
                    foreach (var obj in queryCollection)
                    {
                        return (string)obj.Properties["DeviceObject"].Value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Split a VSS file path into the device root path and VSS relative file path
        /// </summary>
        /// <param name="snapshotId">The snapshot id</param>
        /// <param name="vssFilePath">The VSS path to split</param>
        /// <param name="deviceRoot">Output parameter receiving the device root path, for instance \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1</param>
        /// <param name="relativePath">Output parameter receiving the VSS relative file path</param>
        public static void SplitVssFilePath(Guid snapshotId, string vssFilePath, out string deviceRoot, out string relativePath)
        {
            deviceRoot = GetVssDeviceRoot(snapshotId);
            // Example: with root \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1 and path
            // ...ShadowCopy1\Data\a.vhd, relativePath becomes \Data\a.vhd, keeping the leading
            // separator.
            if (vssFilePath.StartsWith(deviceRoot))
            {
                relativePath = vssFilePath.Substring(deviceRoot.Length);
            }
            else
            {
                throw new ArgumentException($"Path '{vssFilePath}' is not relative to device root '{deviceRoot}'");
            }
        }

        /// <summary>
        /// Returns true for the same reference, including two nulls, without checking length.
        /// Returns false if only one array is null. Otherwise it compares the first length bytes,
        /// and throws if length is negative or longer than either array.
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

            if (length < 0 || a1.Length < length || a2.Length < length)
            {
                throw new ArgumentException("parameter length is invalid");
            }

            fixed (byte* p1 = a1, p2 = a2)
            {
                byte* x1 = p1, x2 = p2;
                // Compares eight bytes at a time, then handles the remaining 0 to 7 bytes with one
                // 4-byte, 2-byte and 1-byte step, each taken only when its bit is set in length.
                // For example, length 15 is one 8-byte step, then steps of 4, 2 and 1, covering
                // all 15 bytes.
                for (int i = 0; i < length / 8; i++, x1 += 8, x2 += 8)
                {
                    if (*(long*)x1 != *(long*)x2)
                    {
                        return false;
                    }
                }

                if ((length & 4) != 0)
                {
                    if (*(int*)x1 != *(int*)x2)
                    {
                        return false;
                    }

                    x1 += 4;
                    x2 += 4;
                }

                if ((length & 2) != 0)
                {
                    if (*(short*)x1 != *(short*)x2)
                    {
                        return false;
                    }

                    x1 += 2;
                    x2 += 2;
                }

                if ((length & 1) != 0)
                {
                    if (*x1 != *x2)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Returns the cluster size for the snapshot, and a retrieval pointer base that is always
        /// zero when the method returns, because CheckPointerBase throws for any other base.
        /// </summary>
        public static void GetClusterInfo(
            string vssToDeviceRoot,
            out int bytespercluster,
            out long pointerbase,
            SafeFileHandle toFileHandle,
            SafeFileHandle fromFileHandle = null)
        {
            // The volume handle serves only the NTFS checks, and the using block closes it before
            // the ReFS fallback runs.
            using (var hVolume = WindowsCreateFile(vssToDeviceRoot, EFileAccess.GenericRead, EFileShare.Read | EFileShare.Write, IntPtr.Zero, ECreationDisposition.OpenExisting, 0, IntPtr.Zero))
            {
                if (hVolume.IsInvalid)
                {
                    throw new Exception($"Failed to open volume at {vssToDeviceRoot}");
                }

                // This call runs outside the try, so a failed or non-zero base query propagates
                // instead of falling back to ReFS.
                CheckPointerBase(hVolume);
                pointerbase = 0;

                // Any exception from the NTFS query is swallowed and treated as "not NTFS", which
                // sends control to the ReFS path below.
                try
                {
                    GetNTFSClusterSize(hVolume, out bytespercluster);
                    return;
                }
                catch
                {
                }
            }

            // try ReFS
            GetReFSClusterSize(toFileHandle, out bytespercluster);
            // When a previous snapshot's handle is given, both files must report the same ReFS
            // cluster size, since only one value is returned for both.
            if (fromFileHandle != null)
            {
                GetReFSClusterSize(fromFileHandle, out int prevbytespercluster);
                if (prevbytespercluster != bytespercluster)
                {
                    throw new Exception("ReFS cluster size does not match between snapshots");
                }
            }

            return;
        }

        /// <summary>
        /// Asks the volume for its retrieval pointer base and accepts only zero. An invalid handle
        /// is reported with the last Win32 error, which comes from the preceding open.
        /// </summary>
        private static unsafe void CheckPointerBase(SafeFileHandle hDevice)
        {
            if (hDevice.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"error while opening volume");
            }

            uint bytesreturned;
            long pointerbase;
            if (!NativeMethods.DeviceIoControl(
                hDevice,
                IoControlCode.FSCTL_GET_RETRIEVAL_POINTER_BASE,
                null,
                0,
                &pointerbase,
                sizeof(long),
                out bytesreturned,
                null))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"An error occurred while fetching retrieval pointers base");
            }

            if (pointerbase != 0)
            {
                throw new Exception("RETRIEVAL_POINTER_BASE != 0");
            }
        }

        /// <summary>
        /// Fills an NTFS_VOLUME_DATA_BUFFER through FSCTL_GET_NTFS_VOLUME_DATA and returns its
        /// BytesPerCluster. GetClusterInfo relies on this query failing to decide that it must try
        /// ReFS.
        /// </summary>
        private static unsafe void GetNTFSClusterSize(Microsoft.Win32.SafeHandles.SafeFileHandle hDevice, out int bytespercluster)
        {
            uint bytesreturned;

            var ntfsVolumeData = new NTFS_VOLUME_DATA_BUFFER();
            if (!NativeMethods.DeviceIoControl(
                hDevice,
                IoControlCode.FSCTL_GET_NTFS_VOLUME_DATA,
                null,
                0,
                &ntfsVolumeData,
                (uint)sizeof(NTFS_VOLUME_DATA_BUFFER),
                out bytesreturned,
                null))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"An error occurred while fetching ntfs cluster length");
            }

            bytespercluster = (int)ntfsVolumeData.BytesPerCluster;
        }

        /// <summary>
        /// Reads the cluster size through a file handle rather than the volume. integrityinfo needs
        /// no initial value, because a failed call throws before it is read.
        /// </summary>
        private static unsafe void GetReFSClusterSize(SafeFileHandle fileHandle, out int bytespercluster)
        {
            uint bytesreturned;

            FSCTL_GET_INTEGRITY_INFORMATION_BUFFER integrityinfo;
            if (!NativeMethods.DeviceIoControl(
                fileHandle,
                IoControlCode.FSCTL_GET_INTEGRITY_INFORMATION,
                null,
                0,
                &integrityinfo,
                (uint)sizeof(FSCTL_GET_INTEGRITY_INFORMATION_BUFFER),
                out bytesreturned,
                null))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"An error occurred while fetching ReFS cluster length");
            }

            bytespercluster = (int)integrityinfo.ClusterSizeInBytes;
        }

        /// <summary>
        /// Returns the size in bytes or throws Win32Exception with the last error;
        /// AllocatedRangesEnumerator uses it to size its first query window.
        /// </summary>
        internal static unsafe long GetFileSize(SafeFileHandle hFile)
        {
            long size;
            if (GetFileSizeEx(hFile, &size))
            {
                return size;
            }

            throw new Win32Exception(Marshal.GetLastWin32Error(), $"failed to get file size");
        }
    }
}
