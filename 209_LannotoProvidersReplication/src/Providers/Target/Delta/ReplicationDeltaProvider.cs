/*
 * Reads, writes and applies delta files: a 32-byte file header followed by blocks, where each
 * block is a 64-byte block header plus a payload to be written at a given offset of a target file.
 * An instance owns one open stream and one MD5 object. AppendBlock adds blocks and marks the
 * header as not finalized, and FinalizeFile records the delta's byte length so that the block
 * iterators will read the file again. The static helpers build on that cycle: CreateDeltaFile
 * makes an empty finalized delta, CreateReverseDelta saves the main-file bytes a forward delta
 * would overwrite, and MergeDelta writes a delta's blocks into the main file.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

using Lannoto.Base.IO;
using Lannoto.Contracts.Helpers;
using Lannoto.Providers.Replication.Mappers;

#endregion


namespace Lannoto.Providers.Replication.Providers.Target.Delta
{
    /// <summary>
    /// Each block carries its target offset, so the file header's FileSize gives the target file's
    /// final length after a merge.
    /// </summary>
    internal sealed class ReplicationDeltaProvider : IDisposable
    {
        #region Variables

        /// <summary>
        /// Opened at position 0 by Initialize, then moved freely by appends, finalization and the
        /// block iterators, so two of these uses cannot run interleaved on one instance.
        /// </summary>
        private Stream stream;
        private MD5 md5;

        /// <summary>
        /// In-memory copy of the on-disk file header; AppendBlock and FinalizeFile rewrite the disk
        /// copy and this field together.
        /// </summary>
        private FileHeader header;

        #endregion

        #region Properties
        
        
        /// <summary>
        /// Legacy files have no recorded length and are accepted as is; other files need a
        /// finalized header and at least DeltaFileSize bytes, so trailing bytes past the recorded
        /// length are tolerated and the iterators stop before them.
        /// </summary>
        public bool SafeToRead => header.IsFileLegacyFormat || (header.IsFinalized && !(stream.Length < header.DeltaFileSize) );

        #endregion
        
        /// <summary>
        /// Stores the whole array as one block; an empty array is rejected by the full overload.
        /// </summary>
        public void AppendBlock(long offset, byte[] data)
        {
            AppendBlock(offset, data, 0, data.Length);
        }
        
        #region Methods

        /// <summary>
        /// Used by the static helpers, which pick the mode explicitly; create modes need a fileSize
        /// of zero or more because FileHeader rejects the default -1.
        /// </summary>
        private ReplicationDeltaProvider (string path, FileMode fileMode, FileAccess fileAccess, FileShare fileShare, long fileSize = -1)
        {
            Initialize(path, fileMode, fileAccess, fileShare, fileSize);
        }

        /// <summary>
        /// Checks only the file header and its recorded length, not block headers or payload
        /// hashes; any exception while opening or parsing yields false.
        /// </summary>
        public static bool CheckDeltaFileValidity(string deltaFilePath)
        {
            if (!FileOp.Exists(deltaFilePath))
                return false;

            try
            {
                using (ReplicationDeltaProvider rdp = new ReplicationDeltaProvider(deltaFilePath, readOnly: true))
                {
                    return rdp.SafeToRead;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens an existing file with FileMode.Open, so its header is parsed and validated; with
        /// readOnly the stream is read-only and AppendBlock or FinalizeFile fail when they write.
        /// </summary>
        public ReplicationDeltaProvider(string path, bool readOnly = false)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            if (FolderOp.Exists(path))
                throw new Exception("\"" + path + "\" is a directory");
            if (!FileOp.Exists(path))
                throw new Exception("\"" + path + "\" does not exist");

            Initialize(path, FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite, FileShare.Read);
        }

        /// <summary>
        /// Both enum checks run before the file is opened, so an invalid value leaves no handle
        /// behind.
        /// </summary>
        private void Initialize (string path, FileMode fileMode, FileAccess fileAccess, FileShare fileShare, long fileSize = -1)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            if (!Enum.IsDefined(typeof(FileAccess), fileAccess))
                throw new ArgumentOutOfRangeException(nameof(fileAccess), fileAccess.ToString());
            if (!Enum.IsDefined(typeof(FileShare), fileShare))
                throw new ArgumentOutOfRangeException(nameof(fileShare), fileShare.ToString());

            try
            {
                md5 = MD5.Create();
                stream = new FileStream(FileOp.Open(path, fileMode, fileAccess, fileShare, FileOp.FileAttrib.DeleteWriteAllow), fileAccess) { Position = 0 };

                // Create modes write a fresh header that is not finalized (DeltaFileSize -1); open
                // modes parse the existing header from offset 0.
                switch (fileMode)
                {
                    case FileMode.CreateNew:
                    case FileMode.Create:
                    case FileMode.Truncate:
                        stream.Write((header = new FileHeader(fileSize)).ToByteArray(), 0, FileHeader.Length);
                        break;

                    case FileMode.Open:
                    case FileMode.Append:
                        header = new FileHeader(stream);
                        break;

                    // An empty file is treated as new; a non-empty file must already hold a valid
                    // header.
                    case FileMode.OpenOrCreate:
                        if (stream.Length == 0)
                            stream.Write((header = new FileHeader(fileSize)).ToByteArray(), 0, FileHeader.Length);
                        else
                            header = new FileHeader(stream);
                        break;

                    default:
                        throw new NotSupportedException("invalid fileMode");
                }
            }
            catch
            {
                // Releases whatever was created before the failure, since the caller never
                // receives an instance to dispose.
                md5?.Dispose();
                stream?.Dispose();
                throw;
            }
        }
        
        /// <summary>
        /// Writes one block at the end of the delta file: fileOffset is where the payload belongs
        /// in the target file, while offset and length select the slice of payload.
        /// </summary>
        public void AppendBlock(long fileOffset, byte[] payload, int offset, int length)
        {
            if (fileOffset < 0)
                throw new ArgumentOutOfRangeException(nameof(fileOffset));
            if (payload == null)
                throw new ArgumentOutOfRangeException(nameof(payload));
            if (payload.Length == 0)
                throw new ArgumentOutOfRangeException(nameof(payload));
            if (offset < 0 || offset > payload.Length)
                throw new ArgumentOutOfRangeException(nameof(offset));
            // Together with the offset check this keeps offset + length within the array, e.g. a
            // 10-byte payload with offset 8 allows length 0 to 2.
            if (length < 0 || payload.Length - offset < length)
                throw new ArgumentOutOfRangeException(nameof(length));
            // Keeps fileOffset + length from overflowing a long; a length of zero passes these
            // checks but the BlockHeader setters reject it inside the try.
            if (long.MaxValue - fileOffset < length)
                throw new ArgumentOutOfRangeException(nameof(length));

            // Remembered so a failed append can cut the file back and leave no partial block
            // header or payload.
            long oldLength = stream.Length;
            try
            {
                // if header is legacy or finalized we mark the whole file as not finalized and set up the file for continue writing
                if (header.IsFileLegacyFormat || header.IsFinalized )
                {
                    // Legacy headers also count as finalized because their DeltaFileSize is 0, not
                    // -1, so both are rewritten here with the same FileSize.
                    stream.Position = 0;
                    FileHeader newHeader = new FileHeader(header.FileSize);
                    stream.Write(newHeader.ToByteArray(), 0, FileHeader.Length);
                    header = newHeader;
                }

                stream.Position = stream.Length;
                // Both hash fields and both length fields get the same value because the
                // BlockHeader reader rejects blocks where they differ.
                var hash = md5.ComputeHash(payload, offset, length);
                stream.Write(new BlockHeader
                {
                    Offset = fileOffset,
                    PlaintextLength = length,
                    TreatedLength = length,
                    Hash = hash,
                    TreatedHash = hash
                }.ToByteArray(), 0, BlockHeader.Length);
                stream.Write(payload, offset, length);
            }
            catch
            {
                stream.SetLength(oldLength);
                throw;
            }
        }

        /// <summary>
        /// Produces a delta that has no blocks: merging it only resizes the target to size.
        /// FinalizeFile records a DeltaFileSize of 32, the header alone.
        /// </summary>
        public static void CreateDeltaFile(string path, long size)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            if (size < 0)
                throw new ArgumentOutOfRangeException(nameof(size));
            if (FolderOp.Exists(path))
                throw new Exception("\"" + path + "\" is a directory");
            // Separators are normalized first so that paths using either separator resolve to
            // their parent folder.
            if (!FolderOp.Exists(Paths.GetDirectoryName(path.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar))))
                throw new Exception("\"" + path + "\"'s parent folder does not exist");
            if (FileOp.Exists(path))
                throw new Exception("\"" + path + "\" already exists");
            
            using (ReplicationDeltaProvider rdp = new ReplicationDeltaProvider(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, size))
            {
                rdp.FinalizeFile();
            }



        }
        
        /// <summary>
        /// Builds a delta that undoes forwardDeltaPath: for every byte range the forward delta
        /// would write, it saves the bytes mainPath holds now. The reverse header's FileSize is the
        /// main file's current length, so merging it restores the length as well.
        /// </summary>
        public static void CreateReverseDelta(string mainPath, string forwardDeltaPath, string reverseDeltaPath, CancellationToken token)
        {
            if (mainPath == null)
                throw new ArgumentNullException(nameof(mainPath));
            if (FolderOp.Exists(mainPath))
                throw new Exception("\"" + mainPath + "\" is a directory");
            if (!FileOp.Exists(mainPath))
                throw new Exception("\"" + mainPath + "\" does not exist");

            if (forwardDeltaPath == null)
                throw new ArgumentNullException(nameof(forwardDeltaPath));
            if (FolderOp.Exists(forwardDeltaPath))
                throw new Exception("\"" + forwardDeltaPath + "\" is a directory");
            if (!FileOp.Exists(forwardDeltaPath))
                throw new Exception("\"" + forwardDeltaPath + "\" does not exist");

            if (reverseDeltaPath == null)
                throw new ArgumentNullException(nameof(reverseDeltaPath));
            if (FolderOp.Exists(reverseDeltaPath))
                throw new Exception("\"" + reverseDeltaPath + "\" is a directory");
            if (!FolderOp.Exists(Paths.GetDirectoryName(reverseDeltaPath.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar))))
                throw new Exception("\"" + reverseDeltaPath + "\"'s parent folder does not exist");
            if (FileOp.Exists(reverseDeltaPath))
                throw new Exception("\"" + reverseDeltaPath + "\" already exists");
            
            // Recorded before any work so the catch block deletes only a reverse file created by
            // this call.
            bool reverseDeltaExists = FileOp.Exists(reverseDeltaPath);
            try
            {
                // A 2 MiB buffer, grown when a forward block is larger.
                byte[] buff = new byte[1 << 21];

                using (ReplicationDeltaProvider rdp = new ReplicationDeltaProvider(forwardDeltaPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream fsmain = new FileStream(FileOp.Open(mainPath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOp.FileAttrib.DeleteWriteAllow), FileAccess.Read))
                using (ReplicationDeltaProvider rev = new ReplicationDeltaProvider(reverseDeltaPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, fsmain.Length))
                {
                    // Only bytes below both the forward delta's target size and the main file's
                    // length exist in both versions; bytes past the main file's end have no old
                    // content to save.
                    long limit = Math.Min(rdp.header.FileSize, fsmain.Length);

                    foreach (var blk in rdp.BlockLengths)
                    {
                        token.ThrowIfCancellationRequested();

                        // Blocks starting at or past the limit hold nothing to save from the main
                        // file, so the loop skips each one. Blocks may be stored in any offset
                        // order.
                        if (blk.Item1 >= limit)
                            continue;

                        // Clips blocks that cross the limit, e.g. limit 1000, block at offset 900
                        // with 300 bytes gives len2 = 100.
                        int len2 = limit - blk.Item1 < blk.Item2
                            ? Convert.ToInt32(limit - blk.Item1)
                            : blk.Item2;
                        if (len2 > buff.Length)
                            Array.Resize<byte>(ref buff, len2);

                        fsmain.Position = blk.Item1;
                        if (fsmain.Read(buff, 0, len2) != len2)
                            throw new IOException("unexpected eof");

                        rev.AppendBlock(blk.Item1, buff, 0, len2);
                    }

                    // When the forward delta would shrink the file, the cut-off tail is saved too,
                    // in chunks of up to 4 MiB; an 11 MiB main file with a 6 MiB forward size
                    // saves 5 MiB as a 4 MiB and a 1 MiB block.
                    if (limit < fsmain.Length)
                    {
                        Array.Resize<byte>(ref buff, 1 << 22);

                        long off = limit;
                        fsmain.Position = limit;
                        
                        for (long remaining = fsmain.Length - off; remaining > 0; )
                        {
                            token.ThrowIfCancellationRequested();
                            
                            int len = Convert.ToInt32(Math.Min(remaining, buff.Length));
                            if (fsmain.Read(buff, 0, len) != len)
                                throw new IOException("unexpected EOF");

                            rev.AppendBlock(off, buff, 0, len);
                            off += len;
                            remaining -= len;
                        }
                    }

                    // Without this the reverse file stays unfinalized and its block iterators
                    // reject it.
                    rev.FinalizeFile();
                }
            }
            catch
            {
                // Removes the partial reverse file; errors during cleanup are ignored so that the
                // original exception is the one rethrown.
                try
                {
                    if (!reverseDeltaExists && FileOp.Exists(reverseDeltaPath))
                        FileOp.SafeDelete(reverseDeltaPath);
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Writes every block payload at its offset in the main file in stored order, so where
        /// blocks overlap the later one wins. A corrupt block or cancellation stops the loop after
        /// earlier blocks were already written.
        /// </summary>
        public static void MergeDelta(string mainPath, string deltaPath, CancellationToken token)
        {
            if (mainPath == null)
                throw new ArgumentNullException(nameof(mainPath));
            if (FolderOp.Exists(mainPath))
                throw new Exception("\"" + mainPath + "\" is a directory");
            if (!FileOp.Exists(mainPath))
                throw new Exception("\"" + mainPath + "\" does not exist");

            if (deltaPath == null)
                throw new ArgumentNullException(nameof(deltaPath));
            if (FolderOp.Exists(deltaPath))
                throw new Exception("\"" + deltaPath + "\" is a directory");
            if (!FileOp.Exists(deltaPath))
                throw new Exception("\"" + deltaPath + "\" does not exist");
            
            using (ReplicationDeltaProvider rdp = new ReplicationDeltaProvider(deltaPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream fsmain = new FileStream(FileOp.Open(mainPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, FileOp.FileAttrib.DeleteWriteAllow), FileAccess.ReadWrite))
            {
                foreach (var blk in rdp.Blocks)
                {
                    token.ThrowIfCancellationRequested();
                    
                    fsmain.Position = blk.Item1;
                    fsmain.Write(blk.Item2, 0, blk.Item2.Length);
                }

                // Truncates or extends the main file to the target size stored in the delta
                // header, which also drops any bytes past that size left by the block writes.
                fsmain.SetLength(rdp.header.FileSize);
            }
        }

        #region Internal Methods

        /// <summary>
        /// Lazy iterator, so the checks below run only when enumeration starts. Each payload's MD5
        /// is compared with the stored hash before it is yielded. The file must be legacy, or
        /// finalized with at least DeltaFileSize bytes, otherwise it throws.
        /// </summary>
        private IEnumerable<Tuple<long, byte[]>> Blocks
        {

            get
            {
                long maxPos;

                if (header.IsFileLegacyFormat)
                    maxPos = stream.Length;
                else if (!header.IsFinalized || stream.Length < header.DeltaFileSize )
                    throw new Exception("corrupt file");
                else
                    maxPos = header.DeltaFileSize;

                stream.Position = FileHeader.Length;
                // Blocks must end exactly at maxPos; a header or payload reaching past it is
                // reported as corruption.
                while (stream.Position != maxPos)
                {
                    if (stream.Position > maxPos)
                        throw new IOException("corrupt file");

                    BlockHeader blk = new BlockHeader(stream);

                    byte[] payload;
                    if (stream.Read(payload = new byte[blk.TreatedLength], 0, blk.TreatedLength) != blk.TreatedLength)
                        throw new IOException("unexpected EOF");

                    byte[] expectedHash = md5.ComputeHash(payload);
                    for (int i = 0; i < expectedHash.Length; ++i)
                        if (blk.TreatedHash[i] != expectedHash[i])
                            throw new Exception("corrupt payload found");

                    yield return Tuple.Create(blk.Offset, payload);
                }
            }

        }
        
        /// <summary>
        /// Like Blocks but skips payloads by moving the position instead of reading them, so
        /// payload hashes are not checked and payload bytes are not loaded.
        /// </summary>
        private IEnumerable<Tuple<long, int>> BlockLengths
        {
            get
            {
                long maxPos;

                if (header.IsFileLegacyFormat)
                    maxPos = stream.Length;
                else if (!header.IsFinalized || stream.Length < header.DeltaFileSize)
                    throw new Exception("corrupt file");
                else
                    maxPos = header.DeltaFileSize;

                stream.Position = FileHeader.Length;

                while (stream.Position != maxPos)
                {
                    if (stream.Position > maxPos)
                        throw new IOException("corrupt file");

                    BlockHeader blk = new BlockHeader(stream);
                    // Seeking past the end does not fail here; the next header read or the
                    // position check catches it.
                    stream.Position += blk.TreatedLength;

                    yield return Tuple.Create(blk.Offset, blk.TreatedLength);
                }

                if (stream.Position > maxPos)
                    throw new IOException("corrupt file");
                
            }
        }

        /// <summary>
        /// Fields are nulled after disposal, so repeated calls are harmless.
        /// </summary>
        public void Dispose()
        {
            md5?.Dispose();
            stream?.Dispose();

            stream = null;
            md5 = null;
        }

        /// <summary>
        /// Records the current stream length as DeltaFileSize, e.g. a header plus one 100-byte
        /// block gives 32 + 64 + 100 = 196. An already finalized file is left unchanged, while a
        /// legacy file gets its header rewritten in the new format.
        /// </summary>
        public void FinalizeFile()
        {
            if (!header.IsFileLegacyFormat && header.IsFinalized)
                return;

            stream.Position = 0;
            FileHeader h = header = new FileHeader(header.FileSize, stream.Length);
            stream.Write(h.ToByteArray(), 0, FileHeader.Length);
            header = h;
            stream.Flush();
        }
        #endregion


        #endregion


        /// <summary>
        /// 64-byte on-disk block header: Offset at 0x00, the two lengths at 0x08 and 0x0C, the two
        /// 16-byte MD5 values at 0x10 and 0x20, and a CRC32 of bytes 0x00 to 0x2F at 0x30.
        /// </summary>
        private struct BlockHeader
        {
            public const int Length = 64;

            private long offset;
            public long Offset
            {
                [System.Diagnostics.DebuggerStepThrough]
                get
                {
                    return offset;
                }

                // The setters reject a negative offset and non-positive lengths, so a zero-length
                // block cannot be written.
                set
                {
                    if (value < 0)
                        throw new ArgumentOutOfRangeException(nameof(value));
                    offset = value;
                }
            }


            private int plaintextLength;
            public int PlaintextLength
            {
                [System.Diagnostics.DebuggerStepThrough]
                get
                {
                    return plaintextLength;
                }

                set
                {
                    if (value <= 0)
                        throw new ArgumentOutOfRangeException(nameof(value));

                    plaintextLength = value;
                }
            }


            private int treatedLength;
            public int TreatedLength
            {
                [System.Diagnostics.DebuggerStepThrough]
                get
                {
                    return treatedLength;
                }

                set
                {
                    if (value <= 0)
                        throw new ArgumentOutOfRangeException(nameof(value));

                    treatedLength = value;
                }
            }


            public byte[] Hash;
            public byte[] TreatedHash;


            public byte[] ToByteArray()
            {
                // Bytes 0x34 to 0x3F stay zero; the CRC is computed after all fields are placed
                // and covers only the first 48 bytes.
                byte[] arr = new byte[Length].WriteBytes(Offset, 0x00).WriteBytes(PlaintextLength, 0x08).WriteBytes(TreatedLength, 0x0C).WriteBytes(Hash, 0x0000, 0x10, 0x10).WriteBytes(TreatedHash, 0x0000, 0x10, 0x20);
                return arr.WriteBytes(CRC32Builder.ComputeChecksum(arr, 0, 48, UInt32.MaxValue), 0x30);
            }

            /// <summary>
            /// Reads 64 bytes from the current stream position, leaving the stream at the start of
            /// the payload.
            /// </summary>
            public BlockHeader(Stream s)
            {
                byte[] arr = new byte[Length];
                if (s.Read(arr, 0, Length) != Length)
                    throw new IOException("unexpected EOF");

                // Fields are loaded into their backing fields without the setter checks; the
                // combined check below validates them all at once.
                offset = arr.ToInt64(0x00);
                plaintextLength = arr.ToInt32(0x08);
                treatedLength = arr.ToInt32(0x0C);
                
                Hash = new byte[0x10].WriteBytes(arr, 0x10, 0x10, 0x0000);
                TreatedHash = new byte[0x10].WriteBytes(arr, 0x20, 0x10, 0x0000);

                UInt32 crc = arr.ToUInt32(0x30);

                if (CRC32Builder.ComputeChecksum(arr, 0, 48, UInt32.MaxValue) != crc || Offset < 0 || PlaintextLength <= 0 || TreatedLength != PlaintextLength)
                    throw new Exception("invalid header");

                for (int i = 0; i < 16;++i)
                    if (Hash[i] != TreatedHash[i])
                        throw new Exception("invalid header");
            }
        }

        /// <summary>
        /// 32-byte file header: FileSize at 0x00, zero bytes at 0x08, DeltaFileSize at 0x10, and a
        /// CRC32 of the first 24 bytes at 0x18 followed by four zero bytes.
        /// </summary>
        private struct FileHeader
        {
            public const int Length = 32;

            public readonly long FileSize;
            public readonly long DeltaFileSize;

            /// <summary>
            /// In the legacy format DeltaFileSize is 0 and no checksum is stored, and since 0 is
            /// not -1 a legacy header also reports IsFinalized.
            /// </summary>
            public bool IsFileLegacyFormat => DeltaFileSize == 0;
            public bool IsFinalized => DeltaFileSize != -1;


            public byte[] ToByteArray()
            {
                byte[] arr = new byte[Length].WriteBytes(FileSize, 0x00).WriteBytes(DeltaFileSize, 0x10);
                return arr.WriteBytes(CRC32Builder.ComputeChecksum(arr, 0, 24, UInt32.MaxValue), 0x18);
            }

            /// <summary>
            /// A header for a file still being written: DeltaFileSize -1 means not finalized.
            /// </summary>
            public FileHeader(long fileSize) : this(fileSize : fileSize,  deltaFileSize : -1)
            {}

            public FileHeader(long fileSize, long deltaFileSize)
            {
                if ((FileSize = fileSize) < 0)
                    throw new ArgumentOutOfRangeException(nameof(fileSize));
                // Negative delta sizes become -1, while 0 to 31 are rejected, so legacy headers
                // can only be read, never built, and a finalized size covers at least the header
                // itself.
                if ((DeltaFileSize = deltaFileSize < 0 ? -1 : deltaFileSize) >= 0 && DeltaFileSize < 32)
                    throw new ArgumentOutOfRangeException();
            }

            public FileHeader(Stream s)
            {
                
                // Reads from offset 0 whatever the current position, so the position is left just
                // past the header.
                if (s.Length < 32)
                    throw new IOException("unexpected EOF");

                s.Position = 0;
                byte[] arr = new byte[Length];
                if (s.Read(arr, 0, Length) != Length)
                    throw new IOException("unexpected EOF");

                FileSize = arr.ToInt64(0x00);
                DeltaFileSize = arr.ToInt64(0x10);
                
                if (FileSize < 0)
                    throw new Exception("invalid file header");

                if (arr.ToUInt64(0x08) != 0x0000000000000000L)
                    throw new Exception("invalid file header");
                
                // Legacy headers must have zero bytes where newer ones store the CRC; other
                // headers need a matching CRC and a DeltaFileSize of -1 or at least 32.
                if (DeltaFileSize == 0)
                {
                    if (arr.ToUInt64(0x18) != 0x0000000000000000L)
                        throw new Exception("invalid file header");
                }
                else if (arr.ToUInt32(0x18) != CRC32Builder.ComputeChecksum(arr, 0, 24, UInt32.MaxValue) || arr.ToUInt32(0x1C) != 0x00000000 || ( DeltaFileSize != -1 && DeltaFileSize < 32 ) )
                    throw new Exception("invalid file header");
            }
        }
    }
}
