/*
 * Exposes a VHD or VHDX virtual disk file as a seekable System.IO.Stream by calling a native
 * library through P/Invoke, and offers a static call that validates parameters and creates a new
 * disk file. GetVirtualDiskStreamSafe wraps the constructor with retries while the file is in use,
 * and the constructor and Dispose can hold a machine-wide named mutex around the native open and
 * close, sleeping a configured delay before releasing it. Public Read and Write turn any byte
 * range into whole-sector transfers and pass them to private Read and Write, which switch to a
 * chunked fallback with shrinking chunk sizes after Win32 error 1. Native status results pass
 * through CheckError, and any error in Seek, Read or Write latches the faulted flag so guarded
 * members throw afterwards. Most public failures are logged and rethrown as plain exceptions
 * carrying fixed code strings.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Lannoto.Contracts.Interfaces.Logging;
using System.Diagnostics;
using System.Reflection;
using System.Globalization;
using Lannoto.Contracts.Data.DataTransfer;

namespace Lannoto.Base.Streams
{
    /// <summary>
    /// Position is kept in managed code and every transfer goes to the native library with an
    /// absolute byte offset, so there is no native file pointer to keep in step.
    /// </summary>
    public class VirtualDiskStream : Stream
    {
        /// <summary>
        /// Compared with the native Version() result before creating and before opening a disk; a
        /// mismatch makes CreateNew and the constructor throw before any other native call.
        /// </summary>
        private const uint DLLVERSION = 7;

        /// <summary>
        /// Each native entry point except Version returns a 64-bit packed status that CheckError
        /// decodes, with zero in the low 16 bits meaning success. OpenDisk fills the VirtualDisk
        /// struct passed by reference, and that same struct is passed to every later call.
        /// </summary>
        [DllImport("LannotoVirtualDisk.dll",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U8)]
        private static extern ulong OpenDisk([In] [MarshalAs(UnmanagedType.LPWStr)] string path, [MarshalAs(UnmanagedType.Bool)] bool vhdx, [MarshalAs(UnmanagedType.Bool)] bool readOnly, [In] ref VirtualDisk disk, [MarshalAs(UnmanagedType.Bool)] bool full);

        [DllImport("LannotoVirtualDisk.dll",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U8)]
        private static extern ulong CloseDisk([In] ref VirtualDisk disk);

        /// <summary>
        /// WriteDisk and ReadDisk receive the whole managed array with its length plus an offset
        /// into it and an amount, so callers never slice arrays; targetOffset is an absolute byte
        /// position on the virtual disk.
        /// </summary>
        [DllImport("LannotoVirtualDisk.dll",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U8)]
        private static extern ulong WriteDisk([In] ref VirtualDisk disk, [MarshalAs(UnmanagedType.U8)] ulong targetOffset, [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, [MarshalAs(UnmanagedType.U4)] uint bufferLength, [MarshalAs(UnmanagedType.U4)] uint bufferOffset, [MarshalAs(UnmanagedType.U4)] uint writeAmt);

        [DllImport("LannotoVirtualDisk.dll",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U8)]
        private static extern ulong ReadDisk([In] ref VirtualDisk disk, [MarshalAs(UnmanagedType.U8)] ulong targetOffset, [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, [MarshalAs(UnmanagedType.U4)] uint bufferLength, [MarshalAs(UnmanagedType.U4)] uint bufferOffset, [MarshalAs(UnmanagedType.U4)] uint readAmt);

        [DllImport("LannotoVirtualDisk.dll",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysUInt)]
        private static extern UInt32 Version();

        /// <summary>
        /// vhdType travels as the enum's byte value (Vhd 0, Vhdx 1), and the public caller passes
        /// the inverse of its dynamic flag as preallocate.
        /// </summary>
        [DllImport("LannotoVirtualDisk.dll",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U8)]
        private static extern ulong CreateNew([In] [MarshalAs(UnmanagedType.LPWStr)] string path, [MarshalAs(UnmanagedType.U1)] byte vhdType, [MarshalAs(UnmanagedType.U8)] ulong size, Guid uniqueId, [MarshalAs(UnmanagedType.Bool)] bool preallocate, [MarshalAs(UnmanagedType.U4)] uint blockSize, [MarshalAs(UnmanagedType.U4)] uint sectorSize);

        /// <summary>
        /// The underlying byte values go straight to the native create call, so reordering these
        /// members changes the format requested.
        /// </summary>
        public enum VhdType : byte
        {
            Vhd, Vhdx
        }

        /// <summary>
        /// Values are byte counts. DEFAULT (0) sends no explicit size and skips the size-multiple
        /// check in CreateNew; SectorSize maps an opened disk's sector size back onto this enum.
        /// </summary>
        public enum VhdSectorSize : uint
        {
            DEFAULT = 0, B512 = 512, B4096 = 4096
        }

        /// <summary>
        /// Checks the format-specific limits in managed code, checks the library version, then
        /// creates the file in one native call. Every failure, argument errors included, is logged
        /// with the original exception and replaced by a plain Exception carrying only a fixed code
        /// string, so callers cannot tell a bad argument from a native failure by exception type.
        /// </summary>
        public static void CreateNew(string path, VhdType vhdType, long size, bool dynamic, int blockSize,
            VhdSectorSize sectorSize, Guid uniqueID, ILogProvider logger = null)
        {
            try
            {
                // A null logger is replaced first so the catch block below can always log.
                logger = logger ?? BlankLogProvider.Instance;
                if (path == null)
                    throw new ArgumentNullException(nameof(path));
                if (size <= 0)
                    throw new ArgumentOutOfRangeException(nameof(size));
                if (!Enum.IsDefined(typeof(VhdType), vhdType))
                    throw new ArgumentOutOfRangeException(nameof(vhdType));
                if (!Enum.IsDefined(typeof(VhdSectorSize), sectorSize))
                    throw new ArgumentOutOfRangeException(nameof(sectorSize));
                // VHD accepts only 512-byte or DEFAULT sectors; any other defined size, such as
                // 4096, falls to the default case and is rejected.
                if (vhdType == VhdType.Vhd)
                {
                    switch (sectorSize)
                    {
                        case VhdSectorSize.B512:
                        case VhdSectorSize.DEFAULT:
                            // A fixed (preallocated) VHD takes no block size, so only 0 passes.
                            if (!dynamic)
                            {
                                if (blockSize != 0)
                                    throw new ArgumentOutOfRangeException(nameof(blockSize));
                            }
                            else
                            {
                                // A dynamic VHD block size must be 0, 2 MiB (2097152) or 512 KiB
                                // (524288).
                                switch (blockSize)
                                {
                                    case 0:
                                    case 2 * 1024 * 1024:
                                    case 512 * 1024:
                                        break;
                                    default:
                                        throw new ArgumentOutOfRangeException(nameof(blockSize));
                                }
                            }

                            // The cap is 0xFF * 8 GiB: 255 * 8 = 2040 GiB, which is 2190433320960
                            // bytes.
                            if (size > 0xFF * 1024L * 1024L * 1024L * 8)
                                throw new ArgumentOutOfRangeException(nameof(size));
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(sectorSize));
                    }
                }
                else
                {
                    // For VHDX, 0 leaves the block size unset; any other value must be a power of
                    // two from 1 MiB (1 << 20) to 256 MiB (1 << 28). (b & (b - 1)) == 0 holds only
                    // for powers of two: 3 MiB is 0x300000, and 0x300000 & 0x2FFFFF is 0x200000,
                    // so it is rejected.
                    switch (blockSize)
                    {
                        case 0:
                            break;
                        default:
                            if (blockSize < 1 << 20 || blockSize > 1 << 28 || (blockSize & (blockSize - 1)) != 0)
                                throw new ArgumentOutOfRangeException(nameof(blockSize));
                            break;
                    }

                    // The VHDX cap is 64 TiB, which is 70368744177664 bytes.
                    if (size > 64L * 1024L * 1024L * 1024L * 1024L)
                        throw new ArgumentOutOfRangeException(nameof(size));
                }

                // With an explicit sector size the length must be a whole number of sectors; 1000
                // bytes fails for 512 because 1000 % 512 = 488.
                if (sectorSize != VhdSectorSize.DEFAULT && (size % (uint)sectorSize) != 0)
                    throw new ArgumentOutOfRangeException(nameof(size));

                if (Version() != DLLVERSION)
                    throw new Exception("LannotoVirtualDisk.dll is the wrong version");

                // The casts to unsigned native types come only after validation, so size is
                // positive and blockSize is non-negative here.
                CheckError(CreateNew(path, (byte)vhdType, (ulong)size, uniqueID, !dynamic, (uint)blockSize, (uint)sectorSize));
            }
            catch (Exception ex)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "An error occurred while creating virtual disk", ex);
                throw new Exception("ALTERR_VIRTUALDISKSTREAM_001");
            }
        }

        /// <summary>
        /// Codes the native library places in the low 16 bits of its 64-bit result; CheckError uses
        /// the names only in exception messages.
        /// </summary>
        private enum LannotoVirtualDiskError : ushort
        {
            OK = 0,
            WINERROR = 1,
            ARGUMENT_EXCEPTION = 2,
            API_ERROR = 3,
            MEMORY_ERROR = 4,
            NULL_PTR = 5,
            SEEK_ERROR = 6,
            WRITE_ERROR = 7,
            DISK_NOT_OPEN = 8,
            UNALIGNED_IO = 9,
            RESTRICTED_ACCESS = 10,
        }

        /// <summary>
        /// Decodes a packed native result: bits 0-15 hold the error code, bits 16-27 a position,
        /// bits 28-31 a function number, and bits 32-63 the Win32 error when the code is WINERROR.
        /// For example 0x0000000512340001 gives code 1 (WINERROR), position 0x234 (564), function 1
        /// and Win32 error 5, and becomes a Win32Exception with NativeErrorCode 5.
        /// </summary>
        private static void CheckError(ulong err)
        {
            var error = err & 0xFFFF;
            if (error == 0)
            {
                return;
            }
            else if (error == (uint)LannotoVirtualDiskError.WINERROR)
            {
                // Only this branch yields Win32Exception, which the fallback paths and
                // GetVirtualDiskStreamSafe filter on by NativeErrorCode.
                throw new Win32Exception((int)(err >> 32), 
                    $"win32 error {(int)(err >> 32)} function {((err >> 28) & 0xF).ToString(CultureInfo.InvariantCulture)} position {((err >> 16) & 0xFFF).ToString(CultureInfo.InvariantCulture)}");
            }
            else
            {
                // Any other nonzero code becomes a plain Exception; a code outside the enum prints
                // as its number.
                throw new Exception($"{(LannotoVirtualDiskError)error} - function {((err >> 28) & 0xF).ToString(CultureInfo.InvariantCulture)} position {((err >> 16) & 0xFFF).ToString(CultureInfo.InvariantCulture)}");
            }
        }

        /// <summary>
        /// Acquires a named mutex that serialises disk open and close across processes, waiting at
        /// most mutexLockTime. The caller owns the returned mutex and must release and dispose it.
        /// On any failure here the handle is disposed before the exception propagates.
        /// </summary>
        private Mutex GetMutexLock()
        {
            // The Global\ prefix puts the name in the namespace shared by all sessions, so
            // processes in different sessions contend for the same lock.
            var mutexName = @"Global\ALTAROVIRTUALDISKSTREAM";

            //Security settings
            var rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            // Full control for the world SID lets processes under other accounts open the same
            // mutex once it exists.
            var securitySettings = new MutexSecurity();
            securitySettings.AddAccessRule(rule);

            Mutex newMutex = null;
            try
            {
                bool createdNew;

                // initiallyOwned is false, so ownership comes only from WaitOne below; createdNew
                // is not used.
                newMutex = new Mutex(false, mutexName, out createdNew, securitySettings);
                try
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, $"Waiting {mutexLockTime} to get mutex lock");
                    // On timeout ownership is not taken, and the outer catch disposes the handle.
                    if (!newMutex.WaitOne(mutexLockTime, false))
                    {
                        throw new TimeoutException("ALTERR_VIRTUALDISKSTREAM_006");
                    }
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Mutex lock acquired");
                }
                catch (AbandonedMutexException)
                {
                    //Mutex has been abandoned so we can have the lock
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Mutex has been abandoned. Lock Acquired");
                }
                
                // Reached after a successful wait or an abandoned mutex; in both cases this thread
                // owns it.
                return newMutex;
            }
            catch (Exception)
            {
                newMutex?.Dispose();
                throw;
            }
        }
        

        /// <summary>
        /// Mirrors the native disk record field by field. Sequential layout means the order and
        /// types here must match what the native side reads and writes, or every field after a
        /// mismatch is misread. OpenDisk fills it, and the properties and I/O paths read it
        /// directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct VirtualDisk
        {
            public IntPtr virtualHandle;
            public IntPtr physicalHandle;
            /// <summary>
            /// Disk size in bytes; it bounds Seek, Read and Write.
            /// </summary>
            public ulong length;
            /// <summary>
            /// Base-2 logarithm of the sector size: the code uses 1 &lt;&lt; logSectorSize, so 9
            /// means 512 bytes and 12 means 4096.
            /// </summary>
            public byte logSectorSize;
            public uint blockSize;
            public Guid id;
            [MarshalAs(UnmanagedType.Bool)]
            public bool opened;
            /// <summary>
            /// Flush, Seek and Read and Write refuse to work when infoOnly is set, but Length,
            /// BlockSize, SectorSize and DiskIdentifier do not check it.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool infoOnly;
        }

        /// <summary>
        /// Mutable because it is passed by ref to each native call, starting with OpenDisk, which
        /// fills it.
        /// </summary>
        private VirtualDisk disk;
        private readonly bool canWrite;
        private readonly bool canRead;
        private readonly ILogProvider logger;

        /// <summary>
        /// A mutexLockTime of zero skips the cross-process mutex. The two delays are slept after
        /// open and after close while the mutex is still held.
        /// </summary>
        private readonly TimeSpan mutexLockTime, mountDelay, unMountDelay;

        /// <summary>
        /// Set by any exception in Seek, Read or Write and never cleared, so after one failure
        /// every guarded member throws.
        /// </summary>
        private bool faulted;
        private bool disposed;

        private const uint defaultFallbackBlockSize = 1024 * 1024; // 1 MB io > 1 win32 device interrupt
        private const ulong maxFallbackIO = 16777216; // 16 MB below this we always use fallback (no api io)
        /// <summary>
        /// When true, private Read and Write skip the single direct call and use the chunked path.
        /// It turns off once fallbackIO passes maxFallbackIO.
        /// </summary>
        private bool fallback;

        /// <summary>
        /// Chunk size for the fallback path. It is reset to 1 MiB each time fallback starts and
        /// halved on each failed attempt, keeping the reduced value for later calls in the same
        /// fallback episode.
        /// </summary>
        private uint fallbackBlockSize = defaultFallbackBlockSize;
        /// <summary>
        /// Bytes moved by the fallback path since fallback last started, counted across reads and
        /// writes together.
        /// </summary>
        private ulong fallbackIO;

        /// <summary>
        /// Current byte offset, from 0 to disk.length inclusive; only Seek, Read and Write change
        /// it.
        /// </summary>
        private long position;

        /// <summary>
        /// Opens the disk in full or info-only mode. With full false, canRead and canWrite are both
        /// false, and writing also needs readOnly false. Any failure is logged and rethrown as a
        /// plain Exception whose Data["hiddenex"] holds the original, which
        /// GetVirtualDiskStreamSafe inspects to decide whether to retry.
        /// </summary>
        private VirtualDiskStream(string path, bool readOnly, bool vhdx, bool full,
            ILogProvider logger, TimeSpan? syncLockTime = null, TimeSpan? mountDelay = null, TimeSpan? unMountDelay = null)
        {
            //Set Properties
            this.logger = logger ?? BlankLogProvider.Instance;
            // A null lock time becomes zero, which skips the mutex.
            this.mutexLockTime = syncLockTime ?? TimeSpan.Zero;
            this.mountDelay = mountDelay ?? TimeSpan.Zero;
            this.unMountDelay = unMountDelay ?? TimeSpan.Zero;

            try
            {
                // IntPtr.Size is 8 only in a 64-bit process.
                if (IntPtr.Size != 8)
                {
                    throw new Exception("VirtualDiskStream is only supported in a 64 bit process");
                }
                if (Version() != DLLVERSION)
                {
                    throw new Exception("LannotoVirtualDisk.dll is the wrong version");
                }
                
                //Get MutexLock
                var lockMutex = this.mutexLockTime > TimeSpan.Zero ? GetMutexLock() : null;
                // The mount delay is slept inside this try, so the mutex stays held until the
                // delay ends. The finally releases it whether or not OpenDisk succeeded.
                try
                {
                    //Open Disk
                    CheckError(OpenDisk(path, vhdx, readOnly, ref disk, full));
                    //MountDelay
                    Thread.Sleep(this.mountDelay); // Give time for device to mount
                }
                finally
                {
                    lockMutex?.ReleaseMutex();
                    lockMutex?.Dispose();
                    this.logger.Trace(MethodBase.GetCurrentMethod().Name, "Mutex lock released");
                }
                
                // Reached only after OpenDisk succeeded, because a failed open jumps straight to
                // the catch.
                canWrite = !readOnly && full;
                canRead = full;

            }
            catch (Exception ex)
            {
                this.logger.Trace(MethodBase.GetCurrentMethod().Name, "An error occurred while opening virtual disk", ex);
                // The message is only a fixed code; Data["hiddenex"] carries the real cause.
                throw new Exception("ALTERR_VIRTUALDISKSTREAM_002") {Data = {{"hiddenex", ex}}};
            }

        }
        /// <summary>
        /// Always opens in full mode. Info-only opening is reached only through the private
        /// overload, which GetDiskProperties uses.
        /// </summary>
        public VirtualDiskStream(string path, bool readOnly, bool vhdx, ILogProvider logger,
          TimeSpan? syncLockTime = null, TimeSpan? mountDelay = null, TimeSpan? unMountDelay = null) : this(path, readOnly, vhdx, true, logger,
          syncLockTime, mountDelay, unMountDelay)
        {
        }

        /// <summary>
        /// Closes the disk under the same optional mutex, trying up to 10 times with 200 ms pauses.
        /// disposed is set only after a successful close. If every try fails, the loop ends without
        /// throwing and disposed stays false, so a later Dispose tries again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Once a close has succeeded, repeated Dispose calls do nothing.
            if (disposed) return;
            logger.Trace(nameof(VirtualDiskStream), "disposing");

            const int iterlimit = 10;
            // i counts down from 10. The log prints i - 1 as the remaining tries, and no pause
            // follows the last failure.
            for (var i = iterlimit; i > 0; i--)
            {
                try
                {
                    var lockMutex = this.mutexLockTime > TimeSpan.Zero ? GetMutexLock() : null;
                    try
                    {
                        // A close error throws before the delay, so the finally still releases the
                        // mutex and the catch below moves on to the next try.
                        CheckError(CloseDisk(ref disk));
                        //UnMountDelay
                        Thread.Sleep(unMountDelay); // Give time for device to unmount
                    }
                    finally
                    {
                        lockMutex?.ReleaseMutex();
                        lockMutex?.Dispose();
                        logger.Trace(MethodBase.GetCurrentMethod().Name, "Mutex lock released");
                    }

                    // Runs only after CloseDisk succeeded and the mutex was released.
                    GC.SuppressFinalize(this);
                    disposed = true;
                }
                catch (Exception ex)
                {
                    logger.Trace(nameof(VirtualDiskStream), $"An error occurred: {ex.Message}");
                    logger.Trace(nameof(VirtualDiskStream), $"Tries remaining:   {i - 1}");
                    if (i > 1)
                        Thread.Sleep(200); // Let's wait and see if windows responds better
                    continue;
                }

                // Reached only after a successful iteration; failures continue instead.
                break;
            }
            
        }

        /// <summary>
        /// Performs only the state checks and makes no native call. A violation is logged and
        /// rethrown as a code-string Exception. Flush does not set faulted itself, but a failure
        /// here during Seek does.
        /// </summary>
        public override void Flush()
        {
            try
            {
                if (disposed) throw new ObjectDisposedException(nameof(VirtualDiskStream));
                if (faulted) throw new Exception("Faulted state");
                if (disk.infoOnly) throw new NotSupportedException("stream is opened for info mode only");
            }
            catch (Exception ex)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "An error occurred while accessing virtual disk", ex);
                throw new Exception("ALTERR_VIRTUALDISKSTREAM_003");
            }
        }

        /// <summary>
        /// Adds offset to the origin and accepts 0 through disk.length inclusive; with length
        /// 1048576, Seek(-512, End) gives 1048064. Any exception, including an out-of-range target
        /// or an unknown origin, sets faulted, so a bad seek leaves the stream unusable.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            try
            {
                if (disposed) throw new ObjectDisposedException(nameof(VirtualDiskStream));
                if (faulted) throw new Exception("Faulted state");
                if (disk.infoOnly) throw new NotSupportedException("stream is opened for info mode only");
                long target;
                switch (origin)
                {
                    case SeekOrigin.Begin:
                        target = 0;
                        break;
                    case SeekOrigin.Current:
                        target = position;
                        break;
                    case SeekOrigin.End:
                        target = (long)disk.length;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(origin));
                }

                target += offset;
                if (target > (long)disk.length) throw new Exception("Cannot seek past end of virtual disk");
                if (target < 0) throw new Exception("Cannot seek before beginning of virtual disk");
                // An unchanged position returns early, skipping Flush.
                if (position == target) return position;

                // If Flush throws, the catch below marks the stream faulted.
                Flush(); // make sure any outstanding writes are done
                position = target;
                return position;
            }
            catch (Exception ex)
            {
                faulted = true;
                logger.Trace(MethodBase.GetCurrentMethod().Name, "An error occurred while accessing virtual disk", ex);
                throw new Exception("ALTERR_VIRTUALDISKSTREAM_003");
            }
        }

        /// <summary>
        /// The disk length comes from the native file and cannot be changed through this stream.
        /// </summary>
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads from position, clamping count to the bytes left before disk.length. Sector-aligned
        /// requests go straight to the native layer; others read every covering sector into a
        /// temporary array and copy out the requested slice. Any exception sets faulted and is
        /// rethrown as a code-string Exception.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                if (disposed) throw new ObjectDisposedException(nameof(VirtualDiskStream));
                if (faulted) throw new Exception("Faulted state");
                if (disk.infoOnly) throw new NotSupportedException("stream is opened for info mode only");
                if (buffer == null) throw new ArgumentNullException(nameof(buffer));
                if (offset < 0 || offset >= buffer.Length) throw new IndexOutOfRangeException(nameof(offset));
                if (count < 0 || offset + count > buffer.Length) throw new IndexOutOfRangeException(nameof(count));
                if (count == 0) return 0;

                var curpos = position;

                // Near the end only the remaining bytes are read: with length 4096 and position
                // 4000, a count of 200 becomes 96.
                if (curpos + count > (long)disk.length)
                {
                    count = (int)((long)disk.length - curpos);
                }

                // mod is the offset of position within its sector; with 512-byte sectors
                // (logSectorSize 9) and position 1000 it is 1000 & 511 = 488.
                var mod = (int)curpos & ((1 << disk.logSectorSize) - 1);

                // The fast path needs both the start and the length to be whole sectors, which
                // also aligns the end. The subtraction binds before &, so the test is count &
                // (sectorSize - 1).
                if (mod == 0 && ((count & (1 << disk.logSectorSize) - 1)) == 0)
                {
                    if ((offset & 1) == 0)
                    {
                        Read((ulong)curpos, buffer, (uint)offset, (uint)count);
                    }
                    else
                    {
                        // odd buffer offset not supported by pinvoke native call
                        var tbuf = new byte[count];
                        Read((ulong)curpos, tbuf, 0, (uint)count);
                        Buffer.BlockCopy(tbuf, 0, buffer, offset, count);
                    }

                    position += count;
                    return count;
                }



                // Trace with position 1000, count 100 and 512-byte sectors: pos = 1, the last byte
                // 1099 is in sector 2, and amt = (2 - 1 + 1) << 9 = 1024, so bytes 512 to 1535 are
                // read. Additive operators bind tighter than <<, so the sector count is shifted as
                // a whole.
                var pos = curpos >> disk.logSectorSize;
                var amt = ((curpos + count - 1) >> disk.logSectorSize) - pos + 1 << disk.logSectorSize;
                // amt is a long; this check keeps the array size and the uint cast in range.
                if (amt > int.MaxValue) throw new Exception("read is too long");
                var buf = new byte[amt];
                var p = pos << disk.logSectorSize;
                Read((ulong)p, buf, 0, (uint)buf.Length);

                var ret = buf.Length;
                // ret is the bytes after mod in the temporary buffer, capped at count; in the
                // trace above 1024 - 488 = 536, capped to 100, so buf[488..587] is copied out.
                if (ret < mod) return 0;
                ret -= mod;
                if (ret > count) ret = count;

                Buffer.BlockCopy(buf, mod, buffer, offset, ret);
                position += ret;
                return ret;
            }
            catch (Exception ex)
            {
                faulted = true;
                logger.Trace(MethodBase.GetCurrentMethod().Name, "An error occurred while reading from virtual disk", ex);
                throw new Exception("ALTERR_VIRTUALDISKSTREAM_004");
            }
        }

        /// <summary>
        /// Sends one sector-aligned transfer to the native layer, normally as a single ReadDisk
        /// call. Win32 error 1 puts the stream into fallback mode with a fresh counter and 1 MiB
        /// chunks and repeats the same transfer chunked; other errors propagate. Fallback stays on
        /// until the cumulative fallback bytes exceed 16 MiB, and then the next call tries a single
        /// direct read again.
        /// </summary>
        private void Read(ulong fileOffset, byte[] buffer, uint bufferOffset, uint count)
        {
            if (!fallback)
            {
                try
                {
                    CheckError(ReadDisk(ref disk, fileOffset, buffer, (uint)buffer.Length, bufferOffset, count));
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == 1)
                {
                    // 1 win32 error indicates device command failure (I/O abort)
                    fallbackIO = 0;
                    fallbackBlockSize = defaultFallbackBlockSize;
                    fallback = true;
                    // The returned total includes this transfer, so a single transfer larger than
                    // 16 MiB ends fallback at once.
                    if (ReadFallback(fileOffset, buffer, bufferOffset, count) > maxFallbackIO)
                        fallback = false;
                }
            }
            else
            {
                if (ReadFallback(fileOffset, buffer, bufferOffset, count) > maxFallbackIO)
                    fallback = false;
            }
        }

        /// <summary>
        /// Transfers count bytes in chunks of fallbackBlockSize, advancing file offset, buffer
        /// offset and remaining length together. On Win32 error 1 the chunk size is halved and the
        /// whole transfer restarts from its first byte, and once the halved size drops below the
        /// sector size the error is rethrown. With 512-byte sectors it tries 1 MiB, 512 KiB and so
        /// on down to 512 bytes, twelve sizes in all.
        /// </summary>
        private ulong ReadFallback(ulong fileOffset, byte[] buffer, uint bufferOffset, uint count)
        {
            while (true)
            {
                try
                {
                    var bo = bufferOffset;
                    var len = count;
                    // Ceiling division: 2.5 MiB with 1 MiB chunks gives 3 chunks, the last one 0.5
                    // MiB.
                    var chunk = (uint)((count + fallbackBlockSize - 1) / fallbackBlockSize);
                    var off = fileOffset;
                    for (var i = 0; i < chunk; i++)
                    {
                        var c = Math.Min(len, fallbackBlockSize);
                        CheckError(ReadDisk(ref disk, off, buffer, (uint)buffer.Length, bo, c));
                        off += c;
                        len -= c;
                        bo += c;
                    }

                    // Counted only after all chunks succeed, so a restarted transfer is counted
                    // once.
                    fallbackIO += count;
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == 1)
                {
                    // 1 win32 error indicates device command failure (I/O abort)
                    if ((fallbackBlockSize >>= 1) < (1 << disk.logSectorSize)) throw;
                    // Loops back to restart the transfer with the smaller chunk size.
                    continue;
                }

                break;
            }

            // Returns the running fallback total, not this call's byte count.
            return fallbackIO;
        }

        /// <summary>
        /// Writes count bytes at position, and the whole range must lie within disk.length or it
        /// throws. Aligned ranges are written directly; unaligned ones use read-modify-write over
        /// every touched sector, so bytes outside the range are written back as read. Any exception
        /// sets faulted.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                if (disposed) throw new ObjectDisposedException(nameof(VirtualDiskStream));
                if (faulted) throw new Exception("Faulted state");
                if (disk.infoOnly) throw new NotSupportedException("stream is opened for info mode only");
                if (!CanWrite) throw new Exception("stream is read only");
                if (buffer == null) throw new ArgumentNullException(nameof(buffer));
                if (offset < 0 || offset >= buffer.Length) throw new IndexOutOfRangeException(nameof(offset));
                // The long cast keeps offset + count from wrapping in int.
                if (count < 0 || (long)offset + count > buffer.Length) throw new IndexOutOfRangeException(nameof(count));
                // Unlike Read there is no clamping: a write past the end throws and faults the
                // stream.
                if (position + count > (long)disk.length) throw new Exception("cannot write past end of virtual disk");
                if (count == 0) return;
                var pos = position;
                var end = pos + count;
                // mask is sectorSize - 1. posok and endok tell whether the first byte and the byte
                // after the last fall on sector boundaries.
                var mask = (1U << disk.logSectorSize) - 1;
                var posok = (pos & mask) == 0;
                var endok = (end & mask) == 0;
                if (posok && endok)
                {
                    if ((offset & 1) == 0)
                    {
                        Write((ulong)position, buffer, (uint)offset, (uint)count);
                    }
                    else
                    {
                        // odd buffer offset not supported by pinvoke native call
                        var tbuf = new byte[count];
                        Buffer.BlockCopy(buffer, offset, tbuf, 0, count);
                        Write((ulong)position, tbuf, 0, (uint)count);
                    }
                    position += count;
                }
                else
                {
                    // Trace with position 1000, count 100 and 512-byte sectors: pa = 1, pb = 1099
                    // >> 9 = 2, pos2 = 512, end2 = 1024, amt = 1024. Both sectors are read, the
                    // 100 bytes are copied in at 1000 - 512 = 488, and 1024 bytes are written back
                    // at 512.
                    var pa = position >> disk.logSectorSize;
                    var pb = (end - 1) >> disk.logSectorSize;
                    var pos2 = pa << disk.logSectorSize;
                    var end2 = pb << disk.logSectorSize;
                    var amt = ((pb - pa + 1) << disk.logSectorSize);
                    if (amt > int.MaxValue) throw new Exception("write is too long");
                    var buf = new byte[amt];
                    // The first sector is read unless the last-sector read below fetches it. When
                    // the range starts and ends unaligned within one sector, end2 equals pos2 and
                    // that read lands at buf offset 0.
                    if (!posok)
                    {
                        if (endok || end2 != pos2)
                            Read((ulong)pos2, buf, 0, (uint)(1 << disk.logSectorSize));
                    }
                    // The last partial sector goes into the tail of buf, one sector before
                    // buf.Length.
                    if (!endok)
                        Read((ulong)end2, buf, (uint)buf.Length - ((uint)1 << disk.logSectorSize), (uint)(1 << disk.logSectorSize));

                    // position - pos2 is where the caller's data starts within the first sector.
                    // The int casts stay in range because amt was capped at int.MaxValue.
                    Buffer.BlockCopy(buffer, offset, buf, (int)(position - pos2), count);
                    Write((ulong)pos2, buf, 0, (uint)buf.Length);
                    position += count;
                }
            }
            catch (Exception ex)
            {
                faulted = true;
                logger.Trace(MethodBase.GetCurrentMethod().Name, "An error occurred while writing to virtual disk", ex);
                throw new Exception("ALTERR_VIRTUALDISKSTREAM_005");
            }
        }

        /// <summary>
        /// Works like the private Read: one WriteDisk call, switching to the chunked path after
        /// Win32 error 1 and leaving fallback once the cumulative bytes, counted together with
        /// fallback reads, exceed 16 MiB.
        /// </summary>
        private void Write(ulong fileOffset, byte[] buffer, uint bufferOffset, uint count)
        {
            if (!fallback)
            {
                try
                {
                    CheckError(WriteDisk(ref disk, fileOffset, buffer, (uint)buffer.Length, bufferOffset, count));
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == 1)
                {
                    // 1 win32 error indicates device command failure (I/O abort)
                    fallbackIO = 0;
                    fallbackBlockSize = defaultFallbackBlockSize;
                    fallback = true;
                    if (WriteFallback(fileOffset, buffer, bufferOffset, count) > maxFallbackIO)
                        fallback = false;
                }
            }
            else
            {
                if (WriteFallback(fileOffset, buffer, bufferOffset, count) > maxFallbackIO)
                    fallback = false;
            }
        }

        /// <summary>
        /// Same chunking and halving as ReadFallback but calling WriteDisk. A restart writes again
        /// from the first chunk, including chunks already written.
        /// </summary>
        private ulong WriteFallback(ulong fileOffset, byte[] buffer, uint bufferOffset, uint count)
        {
            while (true)
            {
                try
                {
                    var bo = bufferOffset;
                    var len = count;
                    var chunk = (uint)((count + fallbackBlockSize - 1) / fallbackBlockSize);
                    var off = fileOffset;
                    for (var i = 0; i < chunk; i++)
                    {
                        var c = Math.Min(len, fallbackBlockSize);
                        CheckError(WriteDisk(ref disk, off, buffer, (uint)buffer.Length, bo, c));
                        off += c;
                        len -= c;
                        bo += c;
                    }

                    fallbackIO += count;
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == 1)
                {
                    // 1 win32 error indicates device command failure (I/O abort)
                    if ((fallbackBlockSize >>= 1) < (1 << disk.logSectorSize)) throw;
                    continue;
                }

                break;
            }

            return fallbackIO;
        }

        /// <summary>
        /// Block size from the native disk record, cast from uint; it works in info-only mode too.
        /// </summary>
        public int BlockSize
        {
            get
            {
                try
                {
                    if (faulted) throw new Exception("Faulted state");
                    if (disposed) throw new ObjectDisposedException(nameof(VirtualDiskStream));

                    return (int) disk.blockSize;
                }
                catch (Exception ex)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "An error occurred while accessing virtual disk",
                        ex);
                    throw new Exception("ALTERR_VIRTUALDISKSTREAM_003");
                }
            }
        }

        /// <summary>
        /// Converts logSectorSize back to bytes and requires a defined member: logSectorSize 12
        /// gives 4096 (B4096), while 10 gives 1024, which is undefined and throws.
        /// </summary>
        public VhdSectorSize SectorSize
        {
            get
            {
                try
                {
                    if (faulted) throw new Exception("Faulted state");
                    if (disposed) throw new ObjectDisposedException(nameof(VirtualDiskStream));
                    var val = (VhdSectorSize)(uint)(1 << disk.logSectorSize);
                    if (!Enum.IsDefined(typeof(VhdSectorSize), val)) throw new Exception("Invalid sector size");
                    return val;
                }
                catch (Exception ex)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "An error occurred while accessing virtual disk",
                        ex);
                    throw new Exception("ALTERR_VIRTUALDISKSTREAM_003");
                }
            }
        }

        /// <summary>
        /// Identifier read from the disk record; it works in info-only mode.
        /// </summary>
        public Guid DiskIdentifier
        {
            get
            {
                try
                {
                    if (faulted) throw new Exception("Faulted state");
                    if (disposed) throw new ObjectDisposedException(nameof(VirtualDiskStream));
                    return disk.id;
                }
                catch (Exception ex)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "An error occurred while accessing virtual disk",
                        ex);
                    throw new Exception("ALTERR_VIRTUALDISKSTREAM_003");
                }
            }
        }

        /// <summary>
        /// Throws when faulted instead of returning false, so checking CanRead, CanSeek or CanWrite
        /// after a failure raises an exception.
        /// </summary>
        public override bool CanRead
        {
            get
            {
                try
                {
                    if (faulted) throw new Exception("Faulted state");
                    return canRead && !disposed;
                }
                catch (Exception ex)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "An error occurred while accessing virtual disk",
                        ex);
                    throw new Exception("ALTERR_VIRTUALDISKSTREAM_003");
                }
            }
        }

        /// <summary>
        /// Seeking depends on canRead, so info-only streams report no seek support.
        /// </summary>
        public override bool CanSeek
        {
            get
            {
                try
                {
                    if (faulted) throw new Exception("Faulted state");
                    return canRead && !disposed;
                }
                catch (Exception ex)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "An error occurred while accessing virtual disk",
                        ex);
                    throw new Exception("ALTERR_VIRTUALDISKSTREAM_003");
                }
            }
        }

        public override bool CanWrite
        {
            get
            {
                try
                {
                    if (faulted) throw new Exception("Faulted state");
                    return canWrite && !disposed;
                }
                catch (Exception ex)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "An error occurred while accessing virtual disk",
                        ex);
                    throw new Exception("ALTERR_VIRTUALDISKSTREAM_003");
                }
            }
        }

        /// <summary>
        /// Works in info-only mode, which GetDiskProperties relies on.
        /// </summary>
        public override long Length
        {
            get
            {
                try
                {
                    if (disposed) throw new ObjectDisposedException(nameof(VirtualDiskStream));
                    if (faulted) throw new Exception("Faulted state");
                    return (long) disk.length;
                }
                catch (Exception ex)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "An error occurred while accessing virtual disk",
                        ex);
                    throw new Exception("ALTERR_VIRTUALDISKSTREAM_003");
                }
            }
        }

        public override long Position
        {
            get
            {
                try
                {
                    if (disposed) throw new ObjectDisposedException(nameof(VirtualDiskStream));
                    if (faulted) throw new Exception("Faulted state");
                    // In info-only mode CanSeek is false, so reading Position throws.
                    if (!CanSeek) throw new NotSupportedException("stream is opened for info mode only");
                    return position;
                }
                catch (Exception ex)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "An error occurred while accessing virtual disk",
                        ex);
                    throw new Exception("ALTERR_VIRTUALDISKSTREAM_003");
                }
            }
            // Setting goes through Seek, so an out-of-range value faults the stream.
            set { Seek(value, SeekOrigin.Begin); }
        }

        /// <summary>
        /// Opens the disk read-only in info-only mode (full false) with the default 300-second
        /// retry, reads four values, then disposes the stream. vhdx is false only when
        /// SourceFileTypes classifies the path as a legacy VHD.
        /// </summary>
        public static void GetDiskProperties(string path, out long Length, out int BlockSize,
            out VhdSectorSize SectorSize, out Guid uniqueId, ILogProvider logger = null, TimeSpan? syncLockTime = null, 
            TimeSpan? mountDelay = null, TimeSpan? unMountDelay = null)
        {
            using (var stream = GetVirtualDiskStreamSafe(path, true, !SourceFileTypes.IsHyperVLegacyVHD(path), false, logger, 300,
                syncLockTime, mountDelay, unMountDelay))
            {
                Length = stream.Length;
                BlockSize = stream.BlockSize;
                SectorSize = stream.SectorSize;
                uniqueId = stream.DiskIdentifier;
            }
        }

        /// <summary>
        /// Public entry that always opens in full mode.
        /// </summary>
        public static VirtualDiskStream GetVirtualDiskStreamSafe(string path, bool readOnly, bool vhdx,
            ILogProvider logger = null, int maxRetrySeconds = 300, TimeSpan? syncLockTime = null,
            TimeSpan? mountDelay = null, TimeSpan? unMountDelay = null)
        {
            return GetVirtualDiskStreamSafe(path, readOnly, vhdx, true, logger, maxRetrySeconds, syncLockTime, mountDelay, unMountDelay);
        }

        /// <summary>
        /// Builds the stream and retries every 15 seconds while the wrapped cause is Win32 error 32
        /// and the deadline has not passed. The deadline is checked only after a failed attempt, so
        /// with the default 300 seconds and instant failures there are about 21 attempts. Any other
        /// wrapped Win32 error, or a failure with no Win32 cause, propagates at once as the
        /// constructor threw it.
        /// </summary>
        private static VirtualDiskStream GetVirtualDiskStreamSafe(string path, bool readOnly, bool vhdx, bool full,
            ILogProvider logger = null, int maxRetrySeconds = 300, TimeSpan? syncLockTime = null,
            TimeSpan? mountDelay = null, TimeSpan? unMountDelay = null)
        {
            logger = logger ?? BlankLogProvider.Instance;
            logger.Trace(nameof(GetVirtualDiskStreamSafe), $"Starting Get Virtual Disk Stream");
            // Absolute UTC deadline for the retries.
            var TimeLeft = DateTime.UtcNow.AddSeconds(maxRetrySeconds);
            logger.Trace(nameof(GetVirtualDiskStreamSafe), $"Max Time: {maxRetrySeconds}");
            logger.Trace(nameof(GetVirtualDiskStreamSafe), $"Max Time: {TimeLeft}");
            logger.Trace(nameof(GetVirtualDiskStreamSafe), $"Full: {full}");
            logger.Trace(nameof(GetVirtualDiskStreamSafe), $"SyncLockTime: {syncLockTime}");

            // The pause is fixed and not shortened near the deadline, so the total time can exceed
            // maxRetrySeconds by up to one pause plus one attempt.
            var wait = TimeSpan.FromSeconds(15);
            VirtualDiskStream stream;
            while (true)
            {
                try
                {
                    logger.Trace(nameof(GetVirtualDiskStreamSafe), $"Getting Virtual Disk Stream");
                    stream = new VirtualDiskStream(path, readOnly, vhdx, full, logger, syncLockTime, mountDelay, unMountDelay);
                }
                catch (Exception ex) when (
                    ex.Data["hiddenex"] != null && ex.Data["hiddenex"] != Stream.Null &&
                    ex.Data["hiddenex"] is Win32Exception)
                {
                    var cex = (Win32Exception) ex.Data["hiddenex"];
                    if (cex.NativeErrorCode != 32 || DateTime.UtcNow > TimeLeft)
                    {
                        logger.Trace(nameof(GetVirtualDiskStreamSafe), $"Throwing error: {cex.NativeErrorCode}");
                        // Rethrows the constructor's wrapping exception, so callers still see the
                        // code string, with the cause in Data.
                        throw;
                    }

                    logger.Trace(nameof(GetVirtualDiskStreamSafe), $"File {path} is in use, waiting {wait} ms and retrying");
                    Thread.Sleep(wait);
                    continue;
                }

                break;
            }

            // stream is always assigned here, because break follows only a successful
            // construction.
            return stream;
        }
    }   
}
