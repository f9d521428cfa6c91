/*
 * Exposes a virtual disk, reached through a native handle, as a seekable System.IO.Stream whose
 * reads and writes may start and end at any byte, while InternalRead and InternalWrite are only
 * handed sector-aligned ranges. Read widens an unaligned request to the enclosing sector
 * boundaries through a temporary buffer and copies out just the requested bytes. Write does a
 * read-modify-write of the partly covered edge sectors so neighbouring bytes on disk survive.
 * Position lives in filepointer, which Seek clamps to the disk size and both transfers advance.
 * Read, Write, Flush and Seek first check disposal and the online flag. The many constructor,
 * SetLength, Compact and Merge overloads only fill in defaults and forward.
 */
using System;
using System.IO;

namespace Lannoto.Base.VirtualDisks
{
    public partial class VhdStream : System.IO.Stream
    {
        /// <summary>
        /// Used as a bit mask (SectorSize - 1) to find the offset inside a sector, so the alignment
        /// arithmetic in Read and Write is correct only when it is a power of two; for example, 512
        /// gives mask 511.
        /// </summary>
        public readonly UInt32 SectorSize;
        public readonly UInt32 BlockSize;

        /// <summary>
        /// Type of this virtual disk.
        /// </summary>
        public readonly DiskType Type;

        /// <summary>
        /// Size of this virtual disk in bytes.
        /// </summary>
        private UInt64 size;

        /// <summary>
        /// Native disk handle. cleanup closes it once, and Flush passes it to FlushFileBuffers, so
        /// it must stay valid until disposal.
        /// </summary>
        unsafe private void* diskHandle;

        /// <summary>
        /// Set by cleanup before the handle is closed. Once true, Read, Write, Flush, Seek,
        /// Position and Length throw ObjectDisposedException, and CanRead, CanWrite and CanSeek
        /// return false.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Current postion of next IO.
        /// </summary>
        private UInt64 filepointer;

        /// <summary>
        /// Whether disk was opened read-only.
        /// </summary>
        private readonly bool @readonly;

        /// <summary>
        /// Gates all I/O: Read, Write, Flush and Seek throw while it is false, and CanRead, CanSeek
        /// and CanWrite report it.
        /// </summary>
        private bool isOnline;

        #region constructors
        /// <summary>
        /// The constructor overloads only supply defaults where an argument is omitted: readOnly
        /// true, online true, DiskType.Unknown and OpenFlags.None. Each chain ends in the
        /// five-argument (online, path, readOnly, diskType, flags) form.
        /// </summary>
        public VhdStream(bool online, System.String path, DiskType diskType, OpenFlags flags)
            : this(online, path, true, diskType, flags)
        {
        }

        public VhdStream(bool online, System.String path, bool readOnly, OpenFlags flags)
            : this(online, path, readOnly, DiskType.Unknown, flags)
        {
        }

        public VhdStream(bool online, System.String path, OpenFlags flags)
            : this(online, path, true, flags)
        {
        }

        public VhdStream(System.String path, bool readOnly, DiskType diskType, OpenFlags flags)
            : this(true, path, readOnly, diskType, flags)
        {
        }

        public VhdStream(System.String path, DiskType diskType, OpenFlags flags)
            : this(path, true, diskType, flags)
        {
        }

        public VhdStream(System.String path, bool readOnly, OpenFlags flags)
            : this(path, readOnly, DiskType.Unknown, flags)
        {
        }

        public VhdStream(System.String path, OpenFlags flags)
            : this(path, true, flags)
        {
        }

        public VhdStream(bool online, System.String path, bool readOnly, DiskType diskType)
            : this(online, path, readOnly, diskType, VhdStream.OpenFlags.None)
        {
        }

        public VhdStream(bool online, System.String path, DiskType diskType)
            : this(online, path, true, diskType)
        {
        }

        public VhdStream(bool online, System.String path, bool readOnly)
            : this(online, path, readOnly, DiskType.Unknown)
        {
        }

        public VhdStream(bool online, System.String path)
            : this(online, path, true)
        {
        }

        public VhdStream(System.String path, bool readOnly, DiskType diskType)
            : this(true, path, readOnly, diskType)
        {
        }

        public VhdStream(System.String path, DiskType diskType)
            : this(path, true, diskType)
        {
        }

        public VhdStream(System.String path, bool readOnly)
            : this(path, readOnly, DiskType.Unknown)
        {
        }

        public VhdStream(System.String path)
            : this(path, true)
        {
        }
        #endregion

        /// <summary>
        /// Reached only when Dispose was not called, because the disposing path suppresses
        /// finalization. Passing false still closes the native handle but skips
        /// GC.SuppressFinalize.
        /// </summary>
        ~VhdStream()
        {
            this.cleanup(false);
        }

        /// <summary>
        /// Read from the virtual disk.
        /// </summary>
        public override int Read(System.Byte[] data,
                      int offset,
                      int length)
        {
            // The position advances by the number of bytes actually returned, which can be fewer
            // than requested near the end of the disk.
            if (this.disposed)
            {
                throw new System.ObjectDisposedException("VhdStream");
            }
            if (!isOnline)
            {
                throw new Exception("disk must be online");
            }

            // Check correct arguments
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            // An offset equal to data.Length is accepted, so a zero-length read at the end of the
            // buffer passes.
            if (offset > data.Length)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }
            // also check that length is not too big
            if (data.Length - offset < length)
            {
                // Written as data.Length - offset < length rather than offset + length >
                // data.Length, so the check cannot overflow Int32.
                throw new ArgumentOutOfRangeException("length");
            }

            UInt64 startofIO;
            UInt64 endofIO;
            UInt64 limit;
            UInt64 distoffset;
            UInt64 paddedLength;
            byte[] temp;
            int paddedLengthInt;

            startofIO = this.filepointer;
            // endofIO is one past the last requested byte.
            endofIO = ((UInt64)length) + startofIO;
            limit = this.size;

            // Requests past the end are shortened. With size 4096, position 4000 and length 200,
            // endofIO 4200 becomes 4096 and length becomes 96. The result is not negative as long
            // as filepointer stays at or below size, which Seek, Read and Write maintain.
            if (endofIO > limit)
            {
                length = (int)(limit - startofIO);
                endofIO = limit;
            }
            // Returning 0 signals end of stream when the position equals size, and also covers a
            // zero-length request.
            if (length == 0)
            {
                // just nop, don't read anything
                return 0;
            }

            UInt32 sectorSize = this.SectorSize;
            // ANDing a byte offset with this mask gives the offset inside its sector; for example,
            // 1000 & 511 = 488 for 512-byte sectors.
            UInt32 lastSectorIndex = sectorSize - 1;

            UInt64 paddingStartOffset = lastSectorIndex & startofIO;

            if (paddingStartOffset == 0)
            {
                UInt64 paddingEndOffset = lastSectorIndex & endofIO;

                if (paddingEndOffset == 0)
                {
                    // Both ends are aligned, so the read goes straight into the caller's buffer
                    // with no temporary copy.
                    this.InternalRead(data, offset, length, startofIO);
                }
                else
                {
                    // Only the end is unaligned, so the range is rounded up to the next sector
                    // boundary. With 512-byte sectors, start 1024 and length 100: end 1124,
                    // paddingEndOffset 100, paddedLength 512; the 512 bytes at 1024 are read and
                    // the first 100 are copied out.
                    paddedLength = ((UInt64)length) + (sectorSize - paddingEndOffset);

                    // The padded size must fit both an Int32 array length and the Int32 length
                    // parameter; larger requests fail with IOException.
                    if (paddedLength > Int32.MaxValue)
                    {
                        throw new IOException();
                    }
                    else
                    {
                        paddedLengthInt = (int)paddedLength;
                    }

                    temp = new byte[paddedLengthInt];
                    // A short read of the padded range is treated as an error rather than returned
                    // as a partial count.
                    if (this.InternalRead(temp,
                                          0,
                                          paddedLengthInt,
                                          startofIO) != (Int64)paddedLength)
                    {
                        throw new IOException();
                    }

                    // Copying from temp index 0 works because the request starts exactly at the
                    // aligned read start.
                    System.Buffer.BlockCopy(temp, 0, data, offset, length);
                }

            }
            else
            {
                UInt64 paddingEndOffset = lastSectorIndex & endofIO;

                if (paddingEndOffset == 0)
                {
                    // Only the start is unaligned, so the read begins at the previous sector
                    // boundary. With start 1000 and length 24: end 1024, paddingStartOffset 488,
                    // paddedLength 512, the read starts at 512, and the requested bytes begin at
                    // temp[488].
                    distoffset = paddingStartOffset;
                    paddedLength = ((UInt64)length) + distoffset;

                    if (paddedLength > Int32.MaxValue)
                    {
                        throw new IOException();
                    }
                    else
                    {
                        paddedLengthInt = (int)paddedLength;
                    }

                    temp = new byte[paddedLengthInt];

                    // distoffset is reused here: it held the in-sector offset and now becomes the
                    // aligned disk offset to read from.
                    distoffset = startofIO - distoffset;

                    if (this.InternalRead(temp,
                                          0,
                                          paddedLengthInt,
                                          distoffset) != (Int64)paddedLength)
                    {
                        throw new IOException();
                    }
                    System.Buffer.BlockCopy(temp, (int)paddingStartOffset, data, offset, length);
                }
                else
                {
                    byte[] temp2;

                    distoffset = paddingStartOffset;
                    // Both ends are unaligned, so both sides are padded. With start 600 and length
                    // 100: end 700, paddingStartOffset 88, paddingEndOffset 188, paddedLength 100
                    // + 88 + 324 = 512; 512 bytes are read from 512 and copied out from temp2[88].
                    paddedLength = (((UInt64)length) +
                                    (distoffset +
                                     (sectorSize - paddingEndOffset)));
                    if (paddedLength > Int32.MaxValue)
                    {
                        throw new IOException();
                    }
                    else
                    {
                        paddedLengthInt = (int)paddedLength;
                    }

                    temp2 = new byte[paddedLengthInt];
                    distoffset = startofIO - distoffset;
                    if (this.InternalRead(temp2,
                                          0,
                                          paddedLengthInt,
                                          distoffset) != (Int64)paddedLength)
                    {
                        throw new IOException();
                    }
                    System.Buffer.BlockCopy(temp2, (int)paddingStartOffset, data, offset, length);
                }
            }

            // Advancing by the possibly shortened length makes the next Read continue right after
            // the returned bytes.
            this.filepointer = ((UInt64)length) + this.filepointer;

            return length;
        }

        public override void Write(System.Byte[] data,
                       Int32 offset,
                       Int32 length)
        {
            // Partial sectors are rewritten by reading the edge sectors the request only partly
            // covers, overlaying the caller's bytes and writing whole sectors back.
            if (this.disposed)
            {
                throw new ObjectDisposedException("VhdStream");
            }
            if (!isOnline)
            {
                throw new Exception("disk must be online");
            }
            // Checked after the disposed and online tests, so a disposed read-only stream reports
            // ObjectDisposedException first.
            if (@readonly)
            {
                throw new IOException("virtual disk was opened in read only mode");
            }

            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (offset > data.Length)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }
            // also check that length is not too big
            if (data.Length - offset < length)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            // A zero-length write does nothing, leaves the position unchanged, and is not checked
            // against the disk size.
            if (length == 0)
            {
                // nop operation
            }
            else
            {
                UInt64 length64 = (UInt64)length;
                UInt64 startofIO = this.filepointer;
                UInt64 endofIO = startofIO + length64;

                // Writes cannot grow the disk: the whole range must lie within size, otherwise
                // nothing is written and the position stays put.
                if (endofIO > this.size)
                {
                    throw new IOException("Cannot write past the end of the virtual disk");
                }

                UInt32 sectorSize = this.SectorSize;
                UInt32 secmask = sectorSize - 1;

                UInt64 startmask = secmask & startofIO;
                if (startmask == 0) // no padding padding is needed at the beginning
                {
                    UInt64 endmask = secmask & endofIO;
                    if (endmask == 0)//also no padding at the end
                    {
                        //ok, sector aligned IO no problems
                        this.InternalWrite(data, offset, length, startofIO);
                    }
                    else // no start padding, but padding is needed at the end of the IO
                    {
                        UInt64 readStart;
                        UInt64 readLength;
                        Int32 readLengthInt;
                        byte[] tempBuffer;

                        UInt64 paddedLen;

                        readStart = startofIO;
                        readLength = sectorSize;

                        // Only the end is unaligned. paddedLen first holds the gap to the next
                        // sector boundary and then the padded length, while readStart becomes the
                        // start of the last sector. With 512-byte sectors, start 1024 and length
                        // 600: end 1624, endmask 88, gap 424, padded length 1024, readStart 1536.
                        paddedLen = sectorSize - endmask;
                        readStart = readStart + (paddedLen + length64);
                        readStart = readStart - readLength;
                        paddedLen = paddedLen + length64;

                        if (paddedLen > Int32.MaxValue)
                        {
                            throw new IOException();
                        }
                        else
                        {
                            readLengthInt = (int)paddedLen;
                        }

                        tempBuffer = new byte[readLengthInt];

                        // fill in data
                        if (this.InternalRead(tempBuffer,
                                              readLengthInt - (Int32)sectorSize,
                                              (Int32)sectorSize,
                                              readStart) != (Int32)SectorSize)
                        {
                            throw new IOException();
                        }

                        // The last sector's current contents were just loaded into the buffer tail
                        // (temp[512..1023] in the example). This copy must come after that read,
                        // because it overwrites the part of that sector the request covers while
                        // leaving disk bytes 1624 to 2047 as they were.
                        System.Buffer.BlockCopy(data,
                                                offset,
                                                tempBuffer,
                                                0,
                                                length);

                        // filepointer still equals startofIO here, which is sector aligned, so the
                        // padded buffer is written from the request start.
                        this.InternalWrite(tempBuffer, 0, readLengthInt, this.filepointer);
                    }

                }
                else // padding is needed at the beginning
                {
                    UInt64 endmask = secmask & endofIO;
                    if (endmask == 0)
                    {
                        UInt64 readStart;
                        UInt64 readLength;
                        Int32 readLengthInt;
                        byte[] tempBuffer;

                        readStart = startofIO;
                        // Only the start is unaligned, so the write begins startmask bytes earlier
                        // at the sector boundary. Because the end is aligned, the padded length is
                        // a whole number of sectors.
                        readLength = startmask;

                        readStart = readStart - readLength;
                        readLength = readLength + length64;
                        if (readLength > Int32.MaxValue)
                        {
                            throw new IOException();
                        }
                        else
                        {
                            readLengthInt = (int)readLength;
                        }

                        tempBuffer = new byte[readLengthInt];

                        // fill in data
                        if (this.InternalRead(tempBuffer,
                                              (Int32)0,
                                              (Int32)SectorSize,
                                              readStart) != (Int64)SectorSize)
                        {
                            throw new IOException();
                        }

                        // Only the first sector is read, since it is the only one holding bytes
                        // outside the request; every later byte of tempBuffer is overwritten by
                        // this copy. With start 1000 and length 536: startmask 488, a 1024-byte
                        // buffer whose first 512 bytes come from disk offset 512, and data landing
                        // in temp[488..1023].
                        System.Buffer.BlockCopy(data,
                                                offset,
                                                tempBuffer,
                                                (int)startmask,
                                                length);

                        // filepointer - startmask is the same aligned offset as readStart, so the
                        // buffer is written back where it was read from.
                        this.InternalWrite(tempBuffer, 0, readLengthInt, this.filepointer - startmask);
                    }
                    else
                    {
                        UInt64 readStart;
                        UInt64 readLength;
                        Int32 readLengthInt;
                        byte[] tempBuffer;

                        UInt64 readLengthEndmask;

                        readStart = startofIO;

                        readLength = startmask;

                        readStart = readStart - readLength;

                        // Both ends are unaligned, so readLength spans from the sector boundary
                        // before the start to the one after the end.
                        readLengthEndmask = sectorSize - endmask;

                        readLength = readLength + length64 + readLengthEndmask;

                        if (readLength > Int32.MaxValue)
                        {
                            throw new IOException();
                        }
                        else
                        {
                            readLengthInt = (int)readLength;
                        }

                        tempBuffer = new byte[readLengthInt];

                        // The first sector is read into the front of the buffer to keep the bytes
                        // that precede the request.
                        if (this.InternalRead(tempBuffer,
                                              0,
                                              (Int32)SectorSize,
                                              (UInt64)(startofIO - startmask)) != (Int32)SectorSize)
                        {
                            throw new IOException();
                        }

                        // When the padded range spans more than one sector, the last sector is
                        // also read into the buffer tail. Its disk offset, readLength - SectorSize
                        // - startmask + filepointer, equals the aligned start plus readLength
                        // minus one sector. If the request fits inside one sector, the first read
                        // already covered both edges.
                        if (readLength > sectorSize)
                        {
                            if (this.InternalRead(tempBuffer,
                                                  readLengthInt - (Int32)SectorSize,
                                                  (Int32)SectorSize,
                                                  readLength - SectorSize - startmask + this.filepointer) != (Int32)SectorSize)
                            {
                                throw new IOException();
                            }
                        }

                        // With 512-byte sectors, start 600 and length 600: end 1200, startmask 88,
                        // endmask 176, readLength 88 + 600 + 336 = 1024. The sectors at 512 and
                        // 1024 are read, data is copied to temp[88..687], and 1024 bytes are
                        // written at 512.
                        System.Buffer.BlockCopy(data,
                                                offset,
                                                tempBuffer,
                                                (int)startmask,
                                                length);

                        this.InternalWrite(tempBuffer, 0, readLengthInt, this.filepointer - startmask);
                    }
                }
                // The position moves only after the write path completes, so an exception thrown
                // earlier leaves it unchanged.
                this.filepointer = this.filepointer + length64;
            }
        }

        public override unsafe void Flush()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("VhdStream");
            }
            if (!isOnline)
            {
                throw new Exception("disk must be online");
            }

            // A read-only disk has nothing to flush, so the handle is not touched. A zero result
            // from FlushFileBuffers means failure, and the last Win32 error code is wrapped in
            // FormattedWin32Exception.
            if (!this.@readonly)
            {
                if (MyMethods.FlushFileBuffers(this.diskHandle) == 0)
                {
                    throw new FormattedWin32Exception((Int32)MyMethods.GetLastError());
                }
            }
        }

        public override Int64 Seek(Int64 offset, SeekOrigin origin)
        {
            Int64 displacement;

            if (this.disposed)
            {
                throw new ObjectDisposedException("VhdStream");
            }
            if (!isOnline)
            {
                throw new Exception("disk must be online");
            }

            // The target is computed as a signed value: Begin takes offset as given, Current adds
            // it to filepointer, End adds it to size, and any other origin value yields 0.
            switch (origin)
            {
                case SeekOrigin.Begin:
                    displacement = offset;
                    break;
                case SeekOrigin.Current:
                    displacement = (Int64)this.filepointer + offset;
                    break;
                case SeekOrigin.End:
                    displacement = ((Int64)this.size) + offset;
                    break;
                default:
                    displacement = 0;
                    break;
            }

            if (displacement < 0) // no such thing as a negative file pointers
            {
                displacement = 0;
            }

            if (displacement > (Int64)this.size) // cannot position beyond end of virtual disk
            {
                displacement = (Int64)this.size;
            }

            // Out-of-range targets are clamped instead of rejected. With size 4096, Seek(-10,
            // Begin) moves to 0 and Seek(100, End) moves to 4096. The clamped value is returned,
            // and Position's setter compares it with the request.
            this.filepointer = (UInt64)displacement;

            return displacement;
        }

        public override Int64 Position
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("VhdStream");
                }
                // checked makes the cast throw OverflowException instead of turning a value above
                // Int64.MaxValue negative. This getter does not require the disk to be online.
                checked
                {
                    return (Int64)filepointer;
                }
            }
            set
            {
                // Seek clamps silently, so comparing its result with value is what turns an
                // out-of-range assignment into an exception. By the time this throws, the position
                // has already moved to the clamped value.
                if (this.Seek(value, SeekOrigin.Begin) != value)
                {
                    throw new Exception("could not seek to desired location");
                }
            }
        }

        public override Int64 Length
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("VhdStream");
                }
                // As in Position, checked turns a size above Int64.MaxValue into
                // OverflowException.
                checked
                {
                    return (Int64)this.size;
                }
            }
        }

        /// <summary>
        /// Determines if this stream current supports writing to
        /// disk.
        /// </summary>
        public override bool CanWrite
        {
            get
            {
                if (this.disposed)
                {
                    return false;
                }
                // Writable only when opened read-write and currently online.
                return ((!this.@readonly) && (isOnline == true));
            }
        }

        public override bool CanRead
        {
            get
            {
                if (this.disposed)
                {
                    return false;
                }
                // Reading and seeking depend only on the online flag, since neither needs write
                // access.
                return isOnline;
            }
        }

        public override bool CanSeek
        {
            get
            {
                if (this.disposed)
                {
                    return false;
                }
                return isOnline;
            }
        }

        /// <summary>
        /// Function to report progress.
        /// </summary>
        public delegate void ProgressCallback(UInt64 current, UInt64 max);

        public void SetLength(Int64 length, ProgressCallback progressCallback)
        {
            // A default CancellationToken can never be cancelled, so this overload only adds
            // progress reporting.
            System.Threading.CancellationToken cancelToken = new System.Threading.CancellationToken();

            SetLength(length, cancelToken, progressCallback);
        }

        public void SetLength(Int64 length, System.Threading.CancellationToken cancellationToken)
        {
            SetLength(length, cancellationToken, null);
        }

        public override void SetLength(Int64 length)
        {
            // null binds to the ProgressCallback overload because CancellationToken is a struct.
            // The call therefore runs without progress reporting and with a token that is never
            // cancelled.
            SetLength(length, null);
        }

        public void Compact(bool moveBlocks,
                            bool zeroScan,
                            System.Threading.CancellationToken cancellationToken)
        {
            // A null progress callback is passed along, so no progress is reported.
            this.Compact(moveBlocks, zeroScan, cancellationToken, null);
        }

        public void Compact(bool moveBlocks,
                            bool zeroScan,
                            ProgressCallback progressAction)
        {
            System.Threading.CancellationToken cancelToken = new System.Threading.CancellationToken();
            this.Compact(moveBlocks, zeroScan, cancelToken, progressAction);
        }

        public void Compact(bool moveBlocks, bool zeroScan)
        {
            // As with SetLength, null selects the ProgressCallback overload, which then supplies a
            // token that is never cancelled.
            this.Compact(moveBlocks, zeroScan, null);
        }

        /// <summary>
        /// Combines a child disk with its parent.
        /// </summary>
        public void Merge(int targetDepth,
                          System.Threading.CancellationToken cancellationToken,
                          ProgressCallback progressAction)
        {
            // Every Merge overload that omits the source depth uses 1.
            this.Merge(1, targetDepth, cancellationToken, progressAction);
        }

        /// <summary>
        /// Combines a child disk with its parent.
        /// </summary>
        public void Merge(int sourceDepth, int targetDepth)
        {
            // null selects the (int, int, ProgressCallback) overload, which adds a never-cancelled
            // token.
            this.Merge(sourceDepth, targetDepth, null);
        }

        public void Merge(int targetDepth)
        {
            this.Merge(1, targetDepth);
        }

        public void Merge(int sourceDepth,
                          int targetDepth,
                          ProgressCallback progressAction)
        {
            // A default token is supplied so this overload only adds progress reporting.
            System.Threading.CancellationToken cancelToken = new System.Threading.CancellationToken();
            this.Merge(sourceDepth, targetDepth, cancelToken, progressAction);
        }

        public void Merge(int targetDepth, ProgressCallback progressAction)
        {
            this.Merge(1, targetDepth, progressAction);
        }

        public void Merge(int sourceDepth,
                          int targetDepth,
                          System.Threading.CancellationToken cancellationToken)
        {
            this.Merge(sourceDepth, targetDepth, cancellationToken, null);
        }

        public void Merge(int targetDepth, System.Threading.CancellationToken cancellationToken)
        {
            this.Merge(1, targetDepth, cancellationToken);
        }

        public bool Online
        {
            get
            {
                return isOnline;
            }
        }

        /// <summary>
        /// Creates a new virtual disk image.
        /// </summary>
        public static VhdStream CreateDisk(System.String path,
                                           System.String parentPath,
                                           DiskType diskType,
                                           DiskSubType subType,
                                           Guid uniqueId,
                                           Int64 virtualSize,
                                           Int32 blockSize,
                                           Int32 sectorSize,
                                           System.Threading.CancellationToken cancellationToken,
                                           ProgressCallback progressAction)
        {
            // Forwards with OpenFlags.None; all other arguments pass through unchanged.
            return VhdStream.CreateDisk(path,
                                        parentPath,
                                        diskType,
                                        subType,
                                        uniqueId, virtualSize,
                                        blockSize,
                                        sectorSize,
                                        VhdStream.OpenFlags.None,
                                        cancellationToken,
                                        progressAction);
        }

        /// <summary>
        /// disposed is set before the handle is closed, so a second call from Dispose or the
        /// finalizer does nothing. GC.SuppressFinalize runs only on the Dispose path, so after an
        /// explicit Dispose the finalizer does not run.
        /// </summary>
        private unsafe void cleanup(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
                MyMethods.CloseHandle(this.diskHandle);
                if (disposing)
                {
                    GC.SuppressFinalize(this);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // try/finally makes sure Stream.Dispose still runs if closing the handle throws.
            try
            {
                this.cleanup(disposing);
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        public enum DiskSubType
        {
            /// <summary>
            /// INVALID is 0, which is also the default value of a DiskSubType field or variable.
            /// </summary>
            INVALID = 0,
            Fixed = 2,
            Dynamic = 3,
            Differencing = 4,
        }

        public enum DiskType
        {
            /// <summary>
            /// Unknown is 0; the constructor overloads that omit a disk type pass it.
            /// </summary>
            Unknown = 0,
            Iso = 1,
            Vhd = 2,
            Vhdx = 3,
            VhdSet = 4,
        }

        /// <summary>
        /// Flags lets callers combine values with |; for example, NoParents | CachedIo is 9. None
        /// is 0, the value passed by the overloads that omit flags.
        /// </summary>
        [Flags]
        public enum OpenFlags
        {
            None = 0,
            NoParents = 1,
            CachedIo = 8,
            CustomDiffChain = 16,
            ParentCachedIo = 32,
        }
    }
}
