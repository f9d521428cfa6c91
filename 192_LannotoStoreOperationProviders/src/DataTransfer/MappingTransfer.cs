/*
 * Writes a mapping database to a binary stream and reads it back as a lazy sequence of block
 * records. The stream starts with a header of three strings and a source count, placed between
 * Marker0 and Marker1. Each source file then gets its own record, its block entries and Marker2,
 * and Marker3 ends the stream. Encoder walks the database in order to write this layout. Decoder
 * reads the fields back in the same order, rebuilds each block's offset from the running sum of
 * lengths, and checks every marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Lannoto.Store.Contracts;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    public static class MappingTransfer
    {
        /// <summary>
        /// Four-byte section markers. The decoder compares each one against the stream and throws
        /// FormatException on any difference, so changing a value makes existing streams
        /// unreadable.
        /// </summary>
        public static readonly byte[] Marker0 = {0xba, 0x55, 0xa0, 0x00 };
        public static readonly byte[] Marker1 = {0xba, 0x55, 0xa0, 0x01 };
        public static readonly byte[] Marker2 = {0xba, 0x55, 0xa0, 0x02 };
        public static readonly byte[] Marker3 = {0xba, 0x55, 0xa0, 0x03 };

        /// <summary>
        /// Writes the whole mapping in one pass. Set the public fields before calling
        /// EncodeMapping, because they are read during the call.
        /// </summary>
        public sealed class Encoder
        {
            public TimeSpan TraceInterval = TimeSpan.FromMinutes(1);
            public CancellationToken CancellationToken = CancellationToken.None;
            public Action<BlockInfo> OnBeforeEncodeBlock;

            /// <summary>
            /// Both totals are reset at the start of each EncodeMapping call, so they describe only
            /// the most recent run.
            /// </summary>
            public ulong TotalBlankBlocks { get; private set; }

            public ulong TotalNonBlankBlocks { get; private set; }

            public void EncodeMapping(IMappingDatabase mappingDb, BinaryWriter writer)
            {
                var sourceFiles = mappingDb.GetSourceFiles().ToArray();
                Tracer.Debug($"Encoding {sourceFiles.Length} sources", this);

                writer.Write(Marker0);
                // A null value is written as an empty string, so the decoder reads back an empty
                // string rather than null.
                writer.Write(mappingDb.GetUtcBackupVersionKvp() ?? string.Empty);
                writer.Write(mappingDb.GetLocalTimeBackupVersionKvp() ?? string.Empty);
                writer.Write(mappingDb.GetBackupVersionTimeZoneKvp() ?? string.Empty);
                // The decoder reads this count with ReadInt32 and uses it to know how many file
                // sections follow.
                writer.Write(sourceFiles.Length);
                writer.Write(Marker1);

                this.TotalBlankBlocks = 0;
                this.TotalNonBlankBlocks = 0;
                // One deadline is shared across all files, so progress traces come at most about
                // once per interval, not once per file.
                var traceDeadline = new Deadline(this.TraceInterval);

                foreach (var sourceFile in sourceFiles)
                {
                    Tracer.Debug($"Encoding source file #{sourceFile.Id} {sourceFile.Filename} ({sourceFile.Size} bytes)", this);
                    sourceFile.WriteTo(writer);

                    ulong perFileBlankBlocks = 0;
                    ulong perFileNonBlankBlocks = 0;
                    // Blocks are written in the order the database returns them. The decoder
                    // assigns offsets by adding lengths in that same order, so the sequence must
                    // cover the file contiguously.
                    foreach (var block in mappingDb.ReadAllWithLength(sourceFile.Id, sourceFile.Size))
                    {
                        // Cancellation is checked before each block, so a cancelled run leaves a
                        // partial stream with no closing markers.
                        this.CancellationToken.ThrowIfCancellationRequested();

                        // The callback runs before each block is written.
                        this.OnBeforeEncodeBlock?.Invoke(block);
                        EncodeSourceBlockInfo(block, writer);

                        if (block.IsBlank)
                        {
                            ++perFileBlankBlocks;
                        }
                        else
                        {
                            ++perFileNonBlankBlocks;
                        }

                        if (traceDeadline.Expired)
                        {
                            Tracer.Trace($"File progress:   {perFileNonBlankBlocks,10} non blank blocks, {perFileBlankBlocks,10} blank blocks, {sourceFile.Filename}", this);
                            traceDeadline = new Deadline(this.TraceInterval);
                        }
                    }

                    writer.Write(Marker2);
                    Tracer.Debug($"File encoded:    {perFileNonBlankBlocks,10} non blank blocks, {perFileBlankBlocks,10} blank blocks, {sourceFile.Filename}", this);
                    // Per-file counts are added to the totals only after the file's Marker2 is
                    // written.
                    this.TotalBlankBlocks += perFileBlankBlocks;
                    this.TotalNonBlankBlocks += perFileNonBlankBlocks;
                }

                writer.Write(Marker3);
                Tracer.Info($"Mapping encoded: {this.TotalNonBlankBlocks,10} non blank blocks, {this.TotalBlankBlocks,10} blank blocks", this);

                // Flushes the writer so buffered bytes reach the stream before the method returns.
                writer.Flush();
            }

            /// <summary>
            /// Writes one block entry. The sign of the Int32 length marks the kind: positive means
            /// a non-blank block followed by its checksum bytes; negative means a blank block
            /// followed by one classifier byte.
            /// </summary>
            public static void EncodeSourceBlockInfo(BlockInfo block, BinaryWriter writer)
            {
                // A zero or negative length is rejected because the sign carries the blank flag,
                // and the decoder treats a length of zero as invalid.
                if (block.PlaintextLength <= 0)
                {
                    throw new NotSupportedException($"Invalid block length {block.PlaintextLength}");
                }

                if (block.IsBlank)
                {
                    // For example, a zero-filled blank block of 4096 bytes is written as the Int32
                    // -4096 followed by the byte 0. Any other blank block gets the byte 1.
                    writer.Write(-block.PlaintextLength);
                    writer.Write((byte)(block.IsZero ? 0 : 1));
                }
                else
                {
                    writer.Write(block.PlaintextLength);
                    // The decoder reads exactly 16 bytes back for this checksum.
                    writer.Write(block.SharedBlock.PlaintextChecksum);
                }
            }
        }

        /// <summary>
        /// Reads a stream written by Encoder. The header properties and totals are filled in only
        /// as the DecodeMapping sequence is enumerated.
        /// </summary>
        public sealed class Decoder
        {
            public TimeSpan TraceInterval = TimeSpan.FromMinutes(1);
            public CancellationToken CancellationToken = CancellationToken.None;

            public string UtcBackupVersionKvp { get; private set; }
            public string LocalTimeBackupVersionKvp { get; private set; }
            public string BackupVersionTimeZoneKvp { get; private set; }
            public int SourceFileCount { get; private set; }

            public ulong TotalBlankBlocks { get; private set; }

            public ulong TotalNonBlankBlocks { get; private set; }
            public Action OnAfterReadHeader;

            public Action<SourceFile> OnBeforeSourceFile;
            public Action<SourceFile> OnAfterSourceFile;

            /// <summary>
            /// Implemented as an iterator, so nothing is read until the first MoveNext. The header
            /// is then consumed, and each block is read and yielded one at a time. Abandoning the
            /// enumeration leaves the reader in the middle of the stream.
            /// </summary>
            public IEnumerable<BlockInfo> DecodeMapping(BinaryReader reader)
            {
                this.TotalBlankBlocks = 0;
                this.TotalNonBlankBlocks = 0;
                var traceDeadline = new Deadline(this.TraceInterval);

                this.CheckAndSkipMarker(reader, Marker0);
                this.UtcBackupVersionKvp = reader.ReadString();
                this.LocalTimeBackupVersionKvp = reader.ReadString();
                this.BackupVersionTimeZoneKvp = reader.ReadString();
                this.SourceFileCount = reader.ReadInt32();
                this.CheckAndSkipMarker(reader, Marker1);
                Tracer.Debug($"Decoding {this.SourceFileCount} sources", this);

                // Runs after the header properties are set and before the first source file is
                // read.
                this.OnAfterReadHeader?.Invoke();

                for (int sourceFileIndex = 0; sourceFileIndex < this.SourceFileCount; ++sourceFileIndex)
                {
                    var sourceFile = SourceFile.CreateFrom(reader);
                    Tracer.Debug($"Decoding source file #{sourceFile.Id} {sourceFile.Filename} ({sourceFile.Size} bytes)", this);

                    this.OnBeforeSourceFile?.Invoke(sourceFile);

                    // A checked cast, so a source id above int.MaxValue throws OverflowException
                    // instead of wrapping.
                    var sourceFileId = checked((int) sourceFile.Id);
                    ulong perFileBlankBlocks = 0;
                    ulong perFileNonBlankBlocks = 0;
                    long offset = 0;
                    // Blocks are read until the running offset reaches the file size. For a
                    // 10000-byte file, lengths 4096, 4096 and 1808 give offsets 0, 4096 and 8192
                    // and end exactly at 10000.
                    while (offset < sourceFile.Size)
                    {
                        var block = DecodeSourceBlockInfo(reader);
                        block.SourceFileId = sourceFileId;
                        block.OffsetInSource = offset;
                        // Each yielded block carries its source id and start offset, which the
                        // stream itself does not store.
                        offset += block.PlaintextLength;
                        if (block.IsBlank)
                        {
                            ++perFileBlankBlocks;
                        }
                        else
                        {
                            ++perFileNonBlankBlocks;
                        }

                        if (traceDeadline.Expired)
                        {
                            Tracer.Trace($"File progress:   {perFileNonBlankBlocks,10} non blank blocks, {perFileBlankBlocks,10} blank blocks, {sourceFile.Filename}", this);
                            traceDeadline = new Deadline(this.TraceInterval);
                        }

                        yield return block;
                    }

                    // The marker is checked before the size check. If the last block overshoots
                    // (for example, three 4096-byte blocks for a 10000-byte file end at 12288),
                    // the marker still matches but the size check below throws.
                    this.CheckAndSkipMarker(reader, Marker2);

                    if (offset != sourceFile.Size)
                    {
                        Tracer.Error($"Final block offset is {offset} does not match source file size", sourceFile, this);
                        throw new FormatException("Source size mismatch");
                    }

                    Tracer.Debug($"File decoded:    {perFileNonBlankBlocks,10} non blank blocks, {perFileBlankBlocks,10} blank blocks, {sourceFile.Filename}", this);

                    this.OnAfterSourceFile?.Invoke(sourceFile);

                    this.TotalBlankBlocks += perFileBlankBlocks;
                    this.TotalNonBlankBlocks += perFileNonBlankBlocks;
                }

                this.CheckAndSkipMarker(reader, Marker3);
                Tracer.Info($"Mapping decoded: {this.TotalNonBlankBlocks,10} non blank blocks, {this.TotalBlankBlocks,10} blank blocks", this);
            }

            /// <summary>
            /// Reads as many bytes as the marker holds and compares them with it. Any difference is
            /// traced, with the expected and actual bytes, and raised as FormatException.
            /// </summary>
            public static void CheckAndSkipMarker(BinaryReader reader, byte[] marker, object caller)
            {
                var buffer = new byte[marker.Length];
                reader.Read(buffer, 0, marker.Length);
                if (!ByteArray.EqualityComparer.Equals(marker, buffer))
                {
                    Tracer.Error("Marker mismatch", new Dictionary<string, object> {{"Expected", marker}, {"Actual", buffer}}, caller);
                    throw new FormatException("Marker mismatch");
                }
            }

            public void CheckAndSkipMarker(BinaryReader reader, byte[] marker)
            {
                CheckAndSkipMarker(reader, marker, this);
            }

            /// <summary>
            /// Reverses EncodeSourceBlockInfo, filling in the given block. A positive length means
            /// a non-blank block with a 16-byte checksum. A negative length means a blank block
            /// whose classifier byte selects a zero block or a blank block with no checksum.
            /// </summary>
            public static void DecodeSourceBlockInfo(BlockInfo block, BinaryReader reader)
            {
                var encodedLength = reader.ReadInt32();
                if (encodedLength > 0)
                {
                    block.PlaintextLength = encodedLength;
                    // ReadBytes returns fewer bytes at the end of the stream, so the length is
                    // checked to turn a truncated checksum into EndOfStreamException.
                    block.SharedBlock.PlaintextChecksum = reader.ReadBytes(16);
                    if (block.SharedBlock.PlaintextChecksum.Length != 16)
                    {
                        throw new EndOfStreamException();
                    }
                }
                else if (encodedLength < 0)
                {
                    var classifier = reader.ReadByte();
                    block.PlaintextLength = -encodedLength;
                    if (classifier == 0)
                    {
                        block.MakeZeroBlock();
                    }
                    else if (classifier == 1)
                    {
                        // A blank block that is not zero has its checksum and payload cleared.
                        block.SharedBlock.PlaintextChecksum = null;
                        block.Payload = null;
                    }
                    else
                    {
                        throw new FormatException($"Invalid blank block (classifier={classifier}, length={block.PlaintextLength}");
                    }
                }
                else 
                {
                    // A length of zero is never written by the encoder, so it marks a corrupt
                    // stream.
                    throw new FormatException($"Invalid block encoded length {encodedLength}");
                }
            }

            /// <summary>
            /// Convenience overload that decodes into a new BlockInfo. The caller is responsible
            /// for setting the source id and offset.
            /// </summary>
            public static BlockInfo DecodeSourceBlockInfo(BinaryReader reader)
            {
                var block = new BlockInfo();
                DecodeSourceBlockInfo(block, reader);

                return block;
            }
        }
    }
}
