using System;
using System.IO;
using System.Threading;

namespace Lannoto.Base.VirtualDisks
{
    /// <summary>
    /// Native half of VhdStream: opening, attaching and creating disks through virtdisk.dll, the
    /// sector-aligned IO on the disk handle, and the long-running resize, compact and merge
    /// operations with progress and cancellation.
    /// </summary>
    public partial class VhdStream
    {
        /// <summary>
        /// Identifier stored in the virtual disk (GET_VIRTUAL_DISK_INFO_IDENTIFIER), the value
        /// CreateDisk takes as uniqueId.
        /// </summary>
        public readonly Guid VirtualDiskId;

        /// <summary>
        /// How often a running resize, compact, merge or create reports progress and checks for
        /// cancellation.
        /// </summary>
        private const Int32 ProgressIntervalMilliseconds = 500;

        /// <summary>
        /// Opens the disk with version 2 parameters, read-only when asked. An online disk is also
        /// attached without being surfaced to the host, so reads and writes go through the disk
        /// handle; the attachment ends when the handle is closed.
        /// </summary>
        public unsafe VhdStream(bool online,
                                System.String path,
                                bool readOnly,
                                DiskType diskType,
                                OpenFlags flags)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            MyMethods.VIRTUAL_STORAGE_TYPE storageType = VhdStream.storageTypeOf(diskType);
            MyMethods.OPEN_VIRTUAL_DISK_PARAMETERS parameters = new MyMethods.OPEN_VIRTUAL_DISK_PARAMETERS();
            parameters.Version = MyMethods.OPEN_VIRTUAL_DISK_VERSION_2;
            parameters.Version2.GetInfoOnly = 0;
            parameters.Version2.ReadOnly = readOnly ? 1 : 0;

            void* handle = null;
            UInt32 result = MyMethods.OpenVirtualDisk(&storageType,
                                                      path,
                                                      MyMethods.VIRTUAL_DISK_ACCESS_NONE,
                                                      (UInt32)flags,
                                                      &parameters,
                                                      &handle);
            if (result != MyMethods.ERROR_SUCCESS)
            {
                // There is no handle, so the finalizer must not try to close one.
                this.disposed = true;
                GC.SuppressFinalize(this);
                throw new FormattedWin32Exception((Int32)result);
            }

            this.diskHandle = handle;
            this.@readonly = readOnly;

            try
            {
                MyMethods.GET_VIRTUAL_DISK_INFO info = VhdStream.getInformation(handle, MyMethods.GET_VIRTUAL_DISK_INFO_SIZE);
                this.size = info.VirtualSize;
                this.BlockSize = info.BlockSize;
                this.SectorSize = info.SectorSize;

                this.VirtualDiskId = VhdStream.getInformation(handle, MyMethods.GET_VIRTUAL_DISK_INFO_IDENTIFIER).Identifier;

                // The opened disk's own type, also when it was opened as DiskType.Unknown.
                this.Type = (DiskType)VhdStream.getInformation(handle, MyMethods.GET_VIRTUAL_DISK_INFO_VIRTUAL_STORAGE_TYPE).DeviceId;

                if (online)
                {
                    UInt32 attachFlags = MyMethods.ATTACH_VIRTUAL_DISK_FLAG_NO_LOCAL_HOST;
                    if (readOnly)
                    {
                        attachFlags |= MyMethods.ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY;
                    }

                    result = MyMethods.AttachVirtualDisk(handle, null, attachFlags, 0, null, null);
                    if (result != MyMethods.ERROR_SUCCESS)
                    {
                        throw new FormattedWin32Exception((Int32)result);
                    }
                    this.isOnline = true;
                }
            }
            catch
            {
                this.cleanup(true);
                throw;
            }
        }

        /// <summary>
        /// Reads length bytes at diskOffset into data[offset...]; offset and length must be sector
        /// aligned. Returns the number of bytes read.
        /// </summary>
        private Int32 InternalRead(System.Byte[] data, Int32 offset, Int32 length, UInt64 diskOffset)
        {
            return (Int32)this.transfer(false, data, offset, length, diskOffset);
        }

        /// <summary>
        /// Writes length bytes from data[offset...] at diskOffset; offset and length must be sector
        /// aligned. A short write throws.
        /// </summary>
        private void InternalWrite(System.Byte[] data, Int32 offset, Int32 length, UInt64 diskOffset)
        {
            if (this.transfer(true, data, offset, length, diskOffset) != (UInt32)length)
            {
                throw new IOException("Short write to the virtual disk");
            }
        }

        /// <summary>
        /// One ReadFile or WriteFile on the disk handle. The position travels in the OVERLAPPED, so
        /// the call is right whether or not the handle was opened for overlapped IO;
        /// GetOverlappedResult waits while the buffer is still pinned.
        /// </summary>
        private unsafe UInt32 transfer(bool write, System.Byte[] data, Int32 offset, Int32 length, UInt64 diskOffset)
        {
            NativeOverlapped overlapped = new NativeOverlapped();
            overlapped.OffsetLow = unchecked((Int32)(UInt32)diskOffset);
            overlapped.OffsetHigh = unchecked((Int32)(UInt32)(diskOffset >> 32));

            UInt32 transferred;
            using (ManualResetEvent completed = new ManualResetEvent(false))
            {
                overlapped.EventHandle = completed.SafeWaitHandle.DangerousGetHandle();

                fixed (byte* buffer = data)
                {
                    Int32 issued = write
                        ? MyMethods.WriteFile(this.diskHandle, buffer + offset, (UInt32)length, null, &overlapped)
                        : MyMethods.ReadFile(this.diskHandle, buffer + offset, (UInt32)length, null, &overlapped);
                    if (issued == 0)
                    {
                        UInt32 error = MyMethods.GetLastError();
                        if (error != MyMethods.ERROR_IO_PENDING)
                        {
                            throw new FormattedWin32Exception((Int32)error);
                        }
                    }

                    if (MyMethods.GetOverlappedResult(this.diskHandle, &overlapped, &transferred, 1) == 0)
                    {
                        throw new FormattedWin32Exception((Int32)MyMethods.GetLastError());
                    }
                }
            }
            return transferred;
        }

        /// <summary>
        /// Resizes the virtual disk (ResizeVirtualDisk). Shrinking below the smallest safe size
        /// fails. The stream takes the size the disk reports afterwards.
        /// </summary>
        public unsafe void SetLength(Int64 length,
                                     System.Threading.CancellationToken cancellationToken,
                                     ProgressCallback progressCallback)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("VhdStream");
            }
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }
            cancellationToken.ThrowIfCancellationRequested();

            MyMethods.RESIZE_VIRTUAL_DISK_PARAMETERS parameters = new MyMethods.RESIZE_VIRTUAL_DISK_PARAMETERS();
            parameters.Version = MyMethods.RESIZE_VIRTUAL_DISK_VERSION_1;
            parameters.Version1.NewSize = (UInt64)length;

            NativeOverlapped overlapped = new NativeOverlapped();
            using (ManualResetEvent completed = new ManualResetEvent(false))
            {
                overlapped.EventHandle = completed.SafeWaitHandle.DangerousGetHandle();
                UInt32 result = MyMethods.ResizeVirtualDisk(this.diskHandle,
                                                            MyMethods.RESIZE_VIRTUAL_DISK_FLAG_NONE,
                                                            &parameters,
                                                            &overlapped);
                VhdStream.waitForOperation(this.diskHandle, result, &overlapped, completed, cancellationToken, progressCallback);
            }

            this.size = VhdStream.getInformation(this.diskHandle, MyMethods.GET_VIRTUAL_DISK_INFO_SIZE).VirtualSize;
            // Keeps the rule that the position never lies beyond the end of the disk.
            if (this.filepointer > this.size)
            {
                this.filepointer = this.size;
            }
        }

        /// <summary>
        /// Reclaims unused space of a dynamic or differencing disk (CompactVirtualDisk).
        /// moveBlocks false keeps blocks in place; zeroScan false skips looking for zeroed blocks.
        /// </summary>
        public unsafe void Compact(bool moveBlocks,
                                   bool zeroScan,
                                   System.Threading.CancellationToken cancellationToken,
                                   ProgressCallback progressAction)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("VhdStream");
            }
            cancellationToken.ThrowIfCancellationRequested();

            UInt32 flags = MyMethods.COMPACT_VIRTUAL_DISK_FLAG_NONE;
            if (!zeroScan)
            {
                flags |= MyMethods.COMPACT_VIRTUAL_DISK_FLAG_NO_ZERO_SCAN;
            }
            if (!moveBlocks)
            {
                flags |= MyMethods.COMPACT_VIRTUAL_DISK_FLAG_NO_BLOCK_MOVES;
            }

            MyMethods.COMPACT_VIRTUAL_DISK_PARAMETERS parameters = new MyMethods.COMPACT_VIRTUAL_DISK_PARAMETERS();
            parameters.Version = MyMethods.COMPACT_VIRTUAL_DISK_VERSION_1;

            NativeOverlapped overlapped = new NativeOverlapped();
            using (ManualResetEvent completed = new ManualResetEvent(false))
            {
                overlapped.EventHandle = completed.SafeWaitHandle.DangerousGetHandle();
                UInt32 result = MyMethods.CompactVirtualDisk(this.diskHandle, flags, &parameters, &overlapped);
                VhdStream.waitForOperation(this.diskHandle, result, &overlapped, completed, cancellationToken, progressAction);
            }
        }

        /// <summary>
        /// Merges the chain from sourceDepth into targetDepth (MergeVirtualDisk, version 2); the
        /// leaf is depth 1.
        /// </summary>
        public unsafe void Merge(int sourceDepth,
                                 int targetDepth,
                                 System.Threading.CancellationToken cancellationToken,
                                 ProgressCallback progressAction)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("VhdStream");
            }
            if (sourceDepth < 1)
            {
                throw new ArgumentOutOfRangeException("sourceDepth");
            }
            if (targetDepth < 1)
            {
                throw new ArgumentOutOfRangeException("targetDepth");
            }
            cancellationToken.ThrowIfCancellationRequested();

            MyMethods.MERGE_VIRTUAL_DISK_PARAMETERS parameters = new MyMethods.MERGE_VIRTUAL_DISK_PARAMETERS();
            parameters.Version = MyMethods.MERGE_VIRTUAL_DISK_VERSION_2;
            parameters.MergeSourceDepth = (UInt32)sourceDepth;
            parameters.MergeTargetDepth = (UInt32)targetDepth;

            NativeOverlapped overlapped = new NativeOverlapped();
            using (ManualResetEvent completed = new ManualResetEvent(false))
            {
                overlapped.EventHandle = completed.SafeWaitHandle.DangerousGetHandle();
                UInt32 result = MyMethods.MergeVirtualDisk(this.diskHandle,
                                                           MyMethods.MERGE_VIRTUAL_DISK_FLAG_NONE,
                                                           &parameters,
                                                           &overlapped);
                VhdStream.waitForOperation(this.diskHandle, result, &overlapped, completed, cancellationToken, progressAction);
            }
        }

        /// <summary>
        /// Creates a virtual disk image (CreateVirtualDisk, version 2) and returns it opened
        /// writable and offline. Fixed allocates the whole file up front; a differencing disk needs
        /// parentPath. Zero for uniqueId, blockSize or sectorSize lets the provider choose.
        /// </summary>
        public static unsafe VhdStream CreateDisk(System.String path,
                                                  System.String parentPath,
                                                  DiskType diskType,
                                                  DiskSubType subType,
                                                  Guid uniqueId,
                                                  Int64 virtualSize,
                                                  Int32 blockSize,
                                                  Int32 sectorSize,
                                                  OpenFlags flags,
                                                  System.Threading.CancellationToken cancellationToken,
                                                  ProgressCallback progressAction)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            cancellationToken.ThrowIfCancellationRequested();

            MyMethods.VIRTUAL_STORAGE_TYPE storageType = VhdStream.storageTypeOf(diskType);

            UInt32 createFlags = subType == DiskSubType.Fixed
                ? MyMethods.CREATE_VIRTUAL_DISK_FLAG_FULL_PHYSICAL_ALLOCATION
                : MyMethods.CREATE_VIRTUAL_DISK_FLAG_NONE;

            MyMethods.CREATE_VIRTUAL_DISK_PARAMETERS parameters = new MyMethods.CREATE_VIRTUAL_DISK_PARAMETERS();
            parameters.Version = MyMethods.CREATE_VIRTUAL_DISK_VERSION_2;
            parameters.Version2.UniqueId = uniqueId;
            parameters.Version2.MaximumSize = (UInt64)virtualSize;
            parameters.Version2.BlockSizeInBytes = (UInt32)blockSize;
            parameters.Version2.SectorSizeInBytes = (UInt32)sectorSize;
            parameters.Version2.OpenFlags = (UInt32)flags;

            void* handle = null;
            NativeOverlapped overlapped = new NativeOverlapped();
            using (ManualResetEvent completed = new ManualResetEvent(false))
            {
                overlapped.EventHandle = completed.SafeWaitHandle.DangerousGetHandle();

                UInt32 result;
                // A null parentPath gives a null ParentPath.
                fixed (char* parent = parentPath)
                {
                    parameters.Version2.ParentPath = parent;
                    result = MyMethods.CreateVirtualDisk(&storageType,
                                                         path,
                                                         MyMethods.VIRTUAL_DISK_ACCESS_NONE,
                                                         null,
                                                         createFlags,
                                                         0,
                                                         &parameters,
                                                         &overlapped,
                                                         &handle);
                }
                if (result != MyMethods.ERROR_SUCCESS && result != MyMethods.ERROR_IO_PENDING)
                {
                    throw new FormattedWin32Exception((Int32)result);
                }

                try
                {
                    VhdStream.waitForOperation(handle, result, &overlapped, completed, cancellationToken, progressAction);
                }
                finally
                {
                    MyMethods.CloseHandle(handle);
                }
            }

            return new VhdStream(false, path, false, diskType, flags);
        }

        /// <summary>
        /// Waits for a virtdisk operation started with an OVERLAPPED, reporting progress and
        /// cancelling it (CancelIoEx) once the token is cancelled. The OVERLAPPED lives in the
        /// caller's frame, so nothing leaves here while the operation still runs.
        /// </summary>
        private static unsafe void waitForOperation(void* handle,
                                                    UInt32 started,
                                                    NativeOverlapped* overlapped,
                                                    ManualResetEvent completed,
                                                    System.Threading.CancellationToken cancellationToken,
                                                    ProgressCallback progressCallback)
        {
            if (started == MyMethods.ERROR_SUCCESS)
            {
                return;
            }
            if (started != MyMethods.ERROR_IO_PENDING)
            {
                throw new FormattedWin32Exception((Int32)started);
            }

            bool running = true;
            bool cancelRequested = false;
            try
            {
                while (true)
                {
                    completed.WaitOne(ProgressIntervalMilliseconds);

                    MyMethods.VIRTUAL_DISK_PROGRESS progress;
                    UInt32 result = MyMethods.GetVirtualDiskOperationProgress(handle, overlapped, &progress);
                    if (result != MyMethods.ERROR_SUCCESS)
                    {
                        throw new FormattedWin32Exception((Int32)result);
                    }

                    if (progress.OperationStatus == MyMethods.ERROR_IO_PENDING)
                    {
                        if (progressCallback != null)
                        {
                            progressCallback(progress.CurrentValue, progress.CompletionValue);
                        }
                        if (!cancelRequested && cancellationToken.IsCancellationRequested)
                        {
                            cancelRequested = true;
                            MyMethods.CancelIoEx(handle, overlapped);
                        }
                        continue;
                    }

                    running = false;
                    if (progress.OperationStatus == MyMethods.ERROR_SUCCESS)
                    {
                        return;
                    }
                    if (cancelRequested && progress.OperationStatus == MyMethods.ERROR_OPERATION_ABORTED)
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }
                    throw new FormattedWin32Exception((Int32)progress.OperationStatus);
                }
            }
            catch
            {
                if (running)
                {
                    MyMethods.CancelIoEx(handle, overlapped);
                    completed.WaitOne();
                }
                throw;
            }
        }

        private static unsafe MyMethods.GET_VIRTUAL_DISK_INFO getInformation(void* handle, Int32 version)
        {
            MyMethods.GET_VIRTUAL_DISK_INFO info = new MyMethods.GET_VIRTUAL_DISK_INFO();
            info.Version = version;
            UInt32 infoSize = (UInt32)sizeof(MyMethods.GET_VIRTUAL_DISK_INFO);

            UInt32 result = MyMethods.GetVirtualDiskInformation(handle, &infoSize, &info, null);
            if (result != MyMethods.ERROR_SUCCESS)
            {
                throw new FormattedWin32Exception((Int32)result);
            }
            return info;
        }

        /// <summary>
        /// DiskType values are the VIRTUAL_STORAGE_TYPE device ids. Unknown goes with the unknown
        /// vendor, which lets the provider tell the type from the file.
        /// </summary>
        private static MyMethods.VIRTUAL_STORAGE_TYPE storageTypeOf(DiskType diskType)
        {
            MyMethods.VIRTUAL_STORAGE_TYPE storageType = new MyMethods.VIRTUAL_STORAGE_TYPE();
            storageType.DeviceId = (UInt32)diskType;
            storageType.VendorId = diskType == DiskType.Unknown
                ? Guid.Empty
                : MyMethods.VIRTUAL_STORAGE_TYPE_VENDOR_MICROSOFT;
            return storageType;
        }
    }
}
