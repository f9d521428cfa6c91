/*
 * Declares the native interop layer that VhdStream drives. A virtdisk call takes a Version-tagged
 * parameter struct, and only the member matching that Version is read. A long call given a
 * NativeOverlapped returns ERROR_IO_PENDING, and its status is then polled with
 * GetVirtualDiskOperationProgress and the same OVERLAPPED. Disk IO uses ReadFile or WriteFile on
 * the same handle, followed by GetOverlappedResult. The struct layouts must match the native ones
 * byte for byte, so a change to field order or type shifts every later offset.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lannoto.Base.VirtualDisks
{
    /// <summary>
    /// P/Invoke declarations for the Windows virtual disk API (virtdisk.dll) and the kernel32 calls
    /// VhdStream makes on a virtual disk handle. Handles are raw void* as VhdStream keeps them.
    /// </summary>
    unsafe internal static class MyMethods
    {
        /// <summary>
        /// Both the return value of a virtdisk call that finished and the OperationStatus of a
        /// finished operation.
        /// </summary>
        public const UInt32 ERROR_SUCCESS = 0;
        /// <summary>
        /// Returned by a call that continues in the background. It is also OperationStatus while
        /// the operation runs, which is why waitForOperation keeps polling on it.
        /// </summary>
        public const UInt32 ERROR_IO_PENDING = 997;
        /// <summary>
        /// The status after CancelIoEx stops an operation. waitForOperation turns it into
        /// OperationCanceledException only when it asked for the cancel itself.
        /// </summary>
        public const UInt32 ERROR_OPERATION_ABORTED = 995;

        /// <summary>
        /// VIRTUAL_STORAGE_TYPE_VENDOR_MICROSOFT; the unknown vendor is Guid.Empty.
        /// </summary>
        public static readonly Guid VIRTUAL_STORAGE_TYPE_VENDOR_MICROSOFT =
            new Guid("EC984AEC-A0F9-47E9-901F-71415A66345B");

        /// <summary>
        /// Version 2 open, create and the later calls require VIRTUAL_DISK_ACCESS_NONE.
        /// </summary>
        public const UInt32 VIRTUAL_DISK_ACCESS_NONE = 0x00000000;

        /// <summary>
        /// Selects OPEN_VIRTUAL_DISK_PARAMETERS.Version2, the only member declared.
        /// </summary>
        public const Int32 OPEN_VIRTUAL_DISK_VERSION_2 = 2;

        /// <summary>
        /// VhdStream ORs this with NO_LOCAL_HOST when the stream is read-only, giving flags 0x9.
        /// </summary>
        public const UInt32 ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY = 0x00000001;
        /// <summary>
        /// The disk is not surfaced to the host; IO goes through the virtual disk handle.
        /// </summary>
        public const UInt32 ATTACH_VIRTUAL_DISK_FLAG_NO_LOCAL_HOST = 0x00000008;

        /// <summary>
        /// These values go into GET_VIRTUAL_DISK_INFO.Version and decide which overlapping union
        /// members the call fills.
        /// </summary>
        public const Int32 GET_VIRTUAL_DISK_INFO_SIZE = 1;
        public const Int32 GET_VIRTUAL_DISK_INFO_IDENTIFIER = 2;
        public const Int32 GET_VIRTUAL_DISK_INFO_VIRTUAL_STORAGE_TYPE = 6;

        public const Int32 CREATE_VIRTUAL_DISK_VERSION_2 = 2;
        public const UInt32 CREATE_VIRTUAL_DISK_FLAG_NONE = 0x00000000;
        /// <summary>
        /// VhdStream sets this only for DiskSubType.Fixed.
        /// </summary>
        public const UInt32 CREATE_VIRTUAL_DISK_FLAG_FULL_PHYSICAL_ALLOCATION = 0x00000001;

        public const Int32 COMPACT_VIRTUAL_DISK_VERSION_1 = 1;
        public const UInt32 COMPACT_VIRTUAL_DISK_FLAG_NONE = 0x00000000;
        /// <summary>
        /// VhdStream combines these two with OR, so zeroScan and moveBlocks both false give flags
        /// 0x3.
        /// </summary>
        public const UInt32 COMPACT_VIRTUAL_DISK_FLAG_NO_ZERO_SCAN = 0x00000001;
        public const UInt32 COMPACT_VIRTUAL_DISK_FLAG_NO_BLOCK_MOVES = 0x00000002;

        public const Int32 MERGE_VIRTUAL_DISK_VERSION_2 = 2;
        public const UInt32 MERGE_VIRTUAL_DISK_FLAG_NONE = 0x00000000;

        public const Int32 RESIZE_VIRTUAL_DISK_VERSION_1 = 1;
        public const UInt32 RESIZE_VIRTUAL_DISK_FLAG_NONE = 0x00000000;

        [StructLayout(LayoutKind.Sequential)]
        public struct VIRTUAL_STORAGE_TYPE
        {
            /// <summary>
            /// Filled by storageTypeOf straight from the DiskType value; the vendor follows
            /// DeviceId.
            /// </summary>
            public UInt32 DeviceId;
            public Guid VendorId;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct OPEN_VIRTUAL_DISK_PARAMETERS
        {
            public Int32 Version;
            /// <summary>
            /// Version2 sits at offset 4, since its fields align to 4, and the struct is 28 bytes.
            /// </summary>
            public OPEN_VIRTUAL_DISK_PARAMETERS_V2 Version2;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct OPEN_VIRTUAL_DISK_PARAMETERS_V2
        {
            /// <summary>
            /// Win32 BOOLs held as Int32, so 0 or 1; VhdStream sets GetInfoOnly to 0 and ReadOnly
            /// from its readOnly argument.
            /// </summary>
            public Int32 GetInfoOnly;
            public Int32 ReadOnly;
            public Guid ResiliencyGuid;
        }

        /// <summary>
        /// The union starts at offset 8 (it holds ULONGLONGs). Only the members of the SIZE,
        /// IDENTIFIER and VIRTUAL_STORAGE_TYPE versions are declared; 32 bytes hold each of them.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct GET_VIRTUAL_DISK_INFO
        {
            /// <summary>
            /// Must be set before the call; the caller reads only the fields of that version
            /// afterwards.
            /// </summary>
            [FieldOffset(0)] public Int32 Version;

            /// <summary>
            /// The SIZE members fill bytes 8 to 31: two 8-byte sizes, then two 4-byte values.
            /// </summary>
            [FieldOffset(8)] public UInt64 VirtualSize;
            [FieldOffset(16)] public UInt64 PhysicalSize;
            [FieldOffset(24)] public UInt32 BlockSize;
            [FieldOffset(28)] public UInt32 SectorSize;

            /// <summary>
            /// Overlaps VirtualSize and PhysicalSize (bytes 8 to 23), so it is meaningful only
            /// after an IDENTIFIER query.
            /// </summary>
            [FieldOffset(8)] public Guid Identifier;

            /// <summary>
            /// DeviceId takes bytes 8 to 11 and VendorId bytes 12 to 27, both overlapping the SIZE
            /// members.
            /// </summary>
            [FieldOffset(8)] public UInt32 DeviceId;
            [FieldOffset(12)] public Guid VendorId;
        }

        /// <summary>
        /// The union starts at offset 8 on x86 and x64 alike; the nested struct's UInt64 gives it
        /// that alignment, and its pointers take the platform's size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CREATE_VIRTUAL_DISK_PARAMETERS
        {
            public Int32 Version;
            /// <summary>
            /// CreateDisk fills UniqueId, MaximumSize, the two sizes, OpenFlags and ParentPath;
            /// every other field stays zero or null from the struct's default.
            /// </summary>
            public CREATE_VIRTUAL_DISK_PARAMETERS_V2 Version2;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CREATE_VIRTUAL_DISK_PARAMETERS_V2
        {
            public Guid UniqueId;
            /// <summary>
            /// Starts at offset 16 after the 16-byte Guid. The three UInt32s then end at 36, which
            /// x64 pads to 40 for ParentPath while x86 places it at 36.
            /// </summary>
            public UInt64 MaximumSize;
            public UInt32 BlockSizeInBytes;
            public UInt32 SectorSizeInBytes;
            public UInt32 PhysicalSectorSizeInBytes;
            /// <summary>
            /// Points at a null-terminated UTF-16 path. CreateDisk takes it from a fixed block, so
            /// it is valid only during the CreateVirtualDisk call.
            /// </summary>
            public char* ParentPath;
            public char* SourcePath;
            /// <summary>
            /// Receives the OpenFlags enum value cast to UInt32.
            /// </summary>
            public UInt32 OpenFlags;
            public VIRTUAL_STORAGE_TYPE ParentVirtualStorageType;
            public VIRTUAL_STORAGE_TYPE SourceVirtualStorageType;
            public Guid ResiliencyGuid;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct COMPACT_VIRTUAL_DISK_PARAMETERS
        {
            public Int32 Version;
            /// <summary>
            /// Left zero by Compact.
            /// </summary>
            public UInt32 Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MERGE_VIRTUAL_DISK_PARAMETERS
        {
            public Int32 Version;
            /// <summary>
            /// Merge rejects depths below 1 before filling these.
            /// </summary>
            public UInt32 MergeSourceDepth;
            public UInt32 MergeTargetDepth;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RESIZE_VIRTUAL_DISK_PARAMETERS
        {
            public Int32 Version;
            /// <summary>
            /// Version1 lands at offset 8 because of its UInt64, so the struct is 16 bytes.
            /// </summary>
            public RESIZE_VIRTUAL_DISK_PARAMETERS_V1 Version1;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RESIZE_VIRTUAL_DISK_PARAMETERS_V1
        {
            /// <summary>
            /// Size in bytes; SetLength rejects negative lengths before this cast.
            /// </summary>
            public UInt64 NewSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct VIRTUAL_DISK_PROGRESS
        {
            /// <summary>
            /// ERROR_IO_PENDING while the operation runs, then its final error code.
            /// </summary>
            public UInt32 OperationStatus;
            /// <summary>
            /// At offset 8 because of UInt64 alignment. waitForOperation passes it and
            /// CompletionValue to the progress callback unchanged.
            /// </summary>
            public UInt64 CurrentValue;
            public UInt64 CompletionValue;
        }

        // virtdisk.dll returns the error code; it does not set the thread's last error.

        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern UInt32 OpenVirtualDisk(VIRTUAL_STORAGE_TYPE* virtualStorageType,
                                                    System.String path,
                                                    UInt32 virtualDiskAccessMask,
                                                    UInt32 flags,
                                                    OPEN_VIRTUAL_DISK_PARAMETERS* parameters,
                                                    void** handle);

        /// <summary>
        /// VhdStream passes null for the security descriptor, parameters and OVERLAPPED, so the
        /// attach finishes within the call.
        /// </summary>
        [DllImport("virtdisk.dll", ExactSpelling = true)]
        public static extern UInt32 AttachVirtualDisk(void* virtualDiskHandle,
                                                      void* securityDescriptor,
                                                      UInt32 flags,
                                                      UInt32 providerSpecificFlags,
                                                      void* parameters,
                                                      NativeOverlapped* overlapped);

        /// <summary>
        /// virtualDiskInfoSize is read and written. getInformation passes sizeof of the 32-byte
        /// struct and null for sizeUsed.
        /// </summary>
        [DllImport("virtdisk.dll", ExactSpelling = true)]
        public static extern UInt32 GetVirtualDiskInformation(void* virtualDiskHandle,
                                                              UInt32* virtualDiskInfoSize,
                                                              GET_VIRTUAL_DISK_INFO* virtualDiskInfo,
                                                              UInt32* sizeUsed);

        /// <summary>
        /// Unicode charset marshals path as UTF-16. With an OVERLAPPED it can return
        /// ERROR_IO_PENDING while the handle is already written, which CreateDisk then waits on and
        /// closes.
        /// </summary>
        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern UInt32 CreateVirtualDisk(VIRTUAL_STORAGE_TYPE* virtualStorageType,
                                                      System.String path,
                                                      UInt32 virtualDiskAccessMask,
                                                      void* securityDescriptor,
                                                      UInt32 flags,
                                                      UInt32 providerSpecificFlags,
                                                      CREATE_VIRTUAL_DISK_PARAMETERS* parameters,
                                                      NativeOverlapped* overlapped,
                                                      void** handle);

        /// <summary>
        /// Compact, merge and resize share one pattern: VhdStream passes an event-backed OVERLAPPED
        /// and hands the return code to waitForOperation.
        /// </summary>
        [DllImport("virtdisk.dll", ExactSpelling = true)]
        public static extern UInt32 CompactVirtualDisk(void* virtualDiskHandle,
                                                       UInt32 flags,
                                                       COMPACT_VIRTUAL_DISK_PARAMETERS* parameters,
                                                       NativeOverlapped* overlapped);

        [DllImport("virtdisk.dll", ExactSpelling = true)]
        public static extern UInt32 MergeVirtualDisk(void* virtualDiskHandle,
                                                     UInt32 flags,
                                                     MERGE_VIRTUAL_DISK_PARAMETERS* parameters,
                                                     NativeOverlapped* overlapped);

        [DllImport("virtdisk.dll", ExactSpelling = true)]
        public static extern UInt32 ResizeVirtualDisk(void* virtualDiskHandle,
                                                      UInt32 flags,
                                                      RESIZE_VIRTUAL_DISK_PARAMETERS* parameters,
                                                      NativeOverlapped* overlapped);

        /// <summary>
        /// The OVERLAPPED must be the one used to start the operation, since it identifies which
        /// operation to report.
        /// </summary>
        [DllImport("virtdisk.dll", ExactSpelling = true)]
        public static extern UInt32 GetVirtualDiskOperationProgress(void* virtualDiskHandle,
                                                                    NativeOverlapped* overlapped,
                                                                    VIRTUAL_DISK_PROGRESS* progress);

        // kernel32 returns BOOL (0 on failure) and sets the last error.

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        public static extern Int32 ReadFile(void* file,
                                            byte* buffer,
                                            UInt32 numberOfBytesToRead,
                                            UInt32* numberOfBytesRead,
                                            NativeOverlapped* overlapped);

        /// <summary>
        /// The byte count pointer may be null because an OVERLAPPED is always passed; transfer
        /// takes the count from GetOverlappedResult.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        public static extern Int32 WriteFile(void* file,
                                             byte* buffer,
                                             UInt32 numberOfBytesToWrite,
                                             UInt32* numberOfBytesWritten,
                                             NativeOverlapped* overlapped);

        /// <summary>
        /// A nonzero wait blocks until the operation ends; transfer passes 1 so the pinned buffer
        /// outlives the IO.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        public static extern Int32 GetOverlappedResult(void* file,
                                                       NativeOverlapped* overlapped,
                                                       UInt32* numberOfBytesTransferred,
                                                       Int32 wait);

        /// <summary>
        /// Cancels only the operation whose OVERLAPPED is given; VhdStream ignores the result and
        /// waits for the cancelled status.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        public static extern Int32 CancelIoEx(void* file, NativeOverlapped* overlapped);

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        public static extern Int32 FlushFileBuffers(void* file);

        /// <summary>
        /// CreateDisk closes the creation handle this way before reopening the new file.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        public static extern Int32 CloseHandle(void* handle);

        /// <summary>
        /// Last error of the latest call above declared with SetLastError. Calling kernel32's
        /// GetLastError through P/Invoke would read a value the runtime may have overwritten.
        /// </summary>
        public static UInt32 GetLastError()
        {
            // GetLastWin32Error returns the code as an int; the cast keeps the same bits, so error
            // codes keep their values.
            return (UInt32)Marshal.GetLastWin32Error();
        }
    }
}
