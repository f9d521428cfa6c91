/*
 * Restores files from a secondary (offsite) target through an ISecondaryTargetRestoreProvider.
 * RestoreVm downloads and decodes the mapping data, which gives a block list for each source file.
 * For each target it groups blocks with equal checksums and hands the groups to a
 * ChannelSecondaryRestore that performs the transfer. Client progress from the base Operation is
 * passed through a pending slot to a background thread, which forwards it to the server and logs
 * it at intervals. Errors that the server reports through its Progress event are stored in
 * serverException and passed to the active channel, under channellock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Lannoto.Base.Collections;
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.String;
using Lannoto.Base.Utilities.Threading;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Interfaces;
// The events of ISecondaryTargetRestoreProvider carry the Store types.
using SecondaryProgressEventArgs = Lannoto.Store.Buses.SecondaryProgressEventArgs;
using BlockTransferRestore = Lannoto.Store.Contracts.BlockTransferRestore;
using Lannoto.Providers.Deduplication.DataTransfer;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.Operations
{
    public class SecondaryRestore : Operation
    {
        /// <summary>
        /// Guards channel and serverException, which RestoreVm and the server Progress handler both
        /// touch.
        /// </summary>
        private readonly object channellock = new object();
        /// <summary>
        /// Monitor for the progress worker; guards pendingProgress and is pulsed when a new value
        /// arrives or the restore ends.
        /// </summary>
        private readonly object progressLock = new object();
        private readonly TimeSpan traceEvery = TimeSpan.FromMinutes(10);
        private ISecondaryTargetRestoreProvider restore;
        private ChannelSecondaryRestore channel;
        private Exception serverException;
        /// <summary>
        /// Latest client progress not yet forwarded, or null; a new event overwrites an unsent one,
        /// so only the newest reaches the server.
        /// </summary>
        private SecondaryProgressEventArgs pendingProgress;
        /// <summary>
        /// Set in RestoreVm's finally; tells the progress worker to exit.
        /// </summary>
        private bool ended;
        private readonly Telemetry telemetry;

        public SecondaryRestore(Telemetry telemetry)
        {
            this.telemetry = telemetry;
        }

        public void RestoreVm(
            ISecondaryTargetRestoreProvider secondaryTargetRestoreProvider,
            RestoreDescriptor desc,
            IConfigurationProvider cfg,
            ITargetDescriptor[] targetDescriptors,
            List<string> restoredFileList,
            IControlEvents control,
            IDisposableTemporaryFolderProvider tempFolder,
            bool sandbox,
            bool verify,
            RestoreContext ctx,
            bool excludeZeros = true,
            bool skipCorrupt = false)
        {
            try
            {
                DateTime nextTraceTime = DateTime.UtcNow + traceEvery;
                desc.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Restore progress is logged every " + traceEvery.FormatTimeSpanAsHumanReadable());

                ProgressEvent += OnClientProgress;
                // Progress worker: waits until a value is pending or the restore has ended, takes
                // the value and clears the slot under the lock, then forwards and logs it outside
                // the lock. It returns as soon as ended is seen, even if a value is still pending.
                Threads.Create(() =>
                {
                    while (true)
                    {
                        SecondaryProgressEventArgs progress = null;
                        lock (progressLock)
                        {
                            if (pendingProgress == null && !ended)
                            {
                                Monitor.Wait(progressLock);
                            }

                            if (ended) return;
                            progress = pendingProgress;
                            pendingProgress = null;
                        }

                        // Any exception from forwarding or logging is swallowed so the worker
                        // keeps running for later values.
                        try
                        {
                            restore.ServerProgress(progress);
                            nextTraceTime = LogRestoreProgress(nextTraceTime, progress, desc.Logger);
                        }
                        catch
                        {
                        }
                    }
                }, "SecondaryRestoreVm").Start();

                using (telemetry.GetRootMetric())
                {
                    restore = secondaryTargetRestoreProvider;
                    restore.Progress += RestoreOnProgress;
                    // One entry per source file in the mapping, pairing the file's record with its
                    // decoded block list.
                    KeyValuePair<BaseMappingDatabase.SourceFile, List<BlockSource>>[] mapping;
                    // The temporary file is created (and truncated) in the temp folder; it must be
                    // readable and writable because it is written by the download and then read
                    // back.
                    using (var stream = new CompatibleFileStream(Path.Combine(tempFolder.FolderPath, "mapping"),
                        FileMode.Create, FileAccess.ReadWrite, FileShare.Read, Base.IO.FileOp.FileAttrib.Temporary | Base.IO.FileOp.FileAttrib.Hidden | Base.IO.FileOp.FileAttrib.UserProperty, desc.Logger))
                    {
                        restore.DownloadMappingData(stream);
                        // Rewind after the download so decoding starts at the first byte.
                        stream.Position = 0;
                        mapping = DecodeMapping(stream);
                    }

                    if (Progress != null)
                    {
                        desc.Logger.Trace(this, MethodBase.GetCurrentMethod(), "calculating progress total from mapping db");
                        Progress.Total = 0; //reset it because we only know how much we should restore after we decompressed the mapping database
                        foreach (var map in mapping)
                        {
                            if (targetDescriptors.Any(y => string.Equals(map.Key.Filename, y.SourcePath)))
                            {
                                // Counts PlaintextLength for blocks that are not blank, and also
                                // for zero blocks when excludeZeros is false. Only mapping entries
                                // whose Filename exactly matches a target's SourcePath are
                                // counted.
                                Progress.Total += map.Value.Where(x => !x.IsBlank || (x.IsZero && !excludeZeros)).Sum(x => x.PlaintextLength);
                            }
                        }

                        Progress.ShowMarquee = false;
                        FireProgressEvent();
                    }

                    DateTime start = DateTime.UtcNow;
                    foreach (var target in targetDescriptors)
                    {
                        try
                        {
                            desc.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Begin file restore: {target}");
                            int index;
                            // Case-insensitive linear search for the mapping entry of this target;
                            // index equals mapping.Length when none matched.
                            for (index = 0; index < mapping.Length; index++)
                            {
                                if (string.Equals(mapping[index].Key.Filename, target.SourcePath, StringComparison.OrdinalIgnoreCase))
                                {
                                    break;
                                }
                            }

                            if (index == mapping.Length) throw new DedupException(DedupException.Codes.FileMappingNotFound);
                            // Inactive blocks are dropped before grouping.
                            var source = mapping[index].Value.Where(x => !x.IsInactive).ToArray();
                            // Sort so equal checksums are adjacent: by checksum bytes, then for
                            // two zero blocks by length with the longer first, then by ascending
                            // offset. The grouping loop below relies on this order.
                            Array.Sort(source, (x, y) =>
                            {
                                int z = ByteArrayEqualityComparer.Instance.Compare(x.PlaintextChecksum, y.PlaintextChecksum);
                                if (z != 0)
                                {
                                    return z;
                                }

                                if (x.IsZero && y.IsZero)
                                {
                                    z = y.PlaintextLength.CompareTo(x.PlaintextLength);
                                    if (z != 0)
                                    {
                                        return z;
                                    }
                                }

                                return x.OffsetInSource.CompareTo(y.OffsetInSource);
                            });
                            // unique is the first block of the current group, reference its
                            // offset, and offsets lists every offset the group's data will be
                            // written to. dest maps a group's first offset to the block and its
                            // offsets.
                            BlockSource unique = null;
                            List<long> offsets = new List<long>();
                            var dest = new SortedDictionary<long, LannotoTuple<BlockSource, long[]>>();
                            long reference = 0;
                            for (int i = 0; i < source.Length; i++)
                            {
                                BlockSource foo = source[i];
                                if (unique == null)
                                {
                                    unique = foo; //first one
                                    reference = foo.OffsetInSource;
                                    offsets.Clear();
                                    offsets.Add(reference);
                                }
                                else
                                {
                                    // A block joins the current group only if its checksum matches
                                    // and it lies within OffsiteRestoreDedupWindow of the group's
                                    // first offset. With a window of 100 and equal checksums at
                                    // offsets 0, 40 and 150, 0 and 40 form one group and 150
                                    // starts another.
                                    bool isDuplicate = ByteArrayEqualityComparer.Instance.Equals(foo.PlaintextChecksum, unique.PlaintextChecksum);
                                    // Zero blocks of different lengths share a checksum but cannot
                                    // stand in for each other, so they start a new group.
                                    if (isDuplicate && foo.IsZero && unique.IsZero && unique.PlaintextLength != foo.PlaintextLength)
                                    {
                                        isDuplicate = false;
                                    }

                                    if (isDuplicate && foo.OffsetInSource - reference >= cfg.OffsiteRestoreDedupWindow)
                                    {
                                        isDuplicate = false;
                                    }

                                    if (isDuplicate)
                                    {
                                        // When excludeZeros is set, duplicate zero blocks get no
                                        // offset, so nothing is written for them; the first block
                                        // of a group is always listed.
                                        if (!foo.IsZero || !excludeZeros)
                                        {
                                            offsets.Add(foo.OffsetInSource);
                                        }
                                    }
                                    else
                                    {
                                        // Close the current group under its first offset and start
                                        // a new one with this block.
                                        dest.Add(offsets[0], new LannotoTuple<BlockSource, long[]>(unique, offsets.ToArray()));
                                        reference = foo.OffsetInSource;
                                        offsets.Clear();
                                        offsets.Add(reference);
                                        unique = foo;
                                    }
                                }
                            }

                            // Flush the last open group; unique is still null only when the file
                            // has no active blocks.
                            if (unique != null)
                            {
                                dest.Add(offsets[0], new LannotoTuple<BlockSource, long[]>(unique, offsets.ToArray()));
                            }

                            try
                            {
                                // The check is made under the lock so a server error recorded
                                // before the channel exists stops this file. The channel is
                                // published under the same lock, so RestoreOnProgress sees either
                                // null or a fully built channel.
                                lock (channellock)
                                {
                                    if (serverException != null)
                                    {
                                        throw new DedupException(DedupException.Codes.OffsitePrepareRestoreFailed, serverException);
                                    }

                                    channel = new ChannelSecondaryRestore(secondaryTargetRestoreProvider, desc, cfg, dest, target, this, control, desc.Logger, telemetry, sandbox, verify, ctx, excludeZeros, skipCorrupt);
                                }

                                // Run is called outside the lock, so RestoreOnProgress is not held
                                // back while the channel runs.
                                channel.Run();
                            }
                            finally
                            {
                                // Dispose and clear under the lock so later server events are not
                                // passed to a disposed channel.
                                lock (channellock)
                                {
                                    channel?.Dispose();
                                    channel = null;
                                }
                            }

                            // The destination is recorded only after its channel ran without
                            // throwing.
                            restoredFileList.Add(target.DestinationPath);
                        }
                        catch (Exception e)
                        {
                            desc.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to restore: " + target.SourcePath, WrappedException.Unwrap(e));
                            // Rethrowing ends the loop, so the remaining targets are not restored
                            // and End is not called.
                            throw;
                        }
                        finally
                        {
                            desc.Logger.Trace(this, MethodBase.GetCurrentMethod(), "End file restore: " + target.SourcePath);
                        }
                    }

                    // Signals the server once, after every target has been restored.
                    secondaryTargetRestoreProvider.End();

                    TimeSpan elapsed = DateTime.UtcNow - start;
                    desc.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Total restore time: " + elapsed.FormatTimeSpanAsHumanReadable());
                }

                // A server error reported after the last channel finished is surfaced here.
                if (serverException != null)
                {
                    throw new DedupException(DedupException.Codes.RestorePostProcessingFailed, serverException);
                }

                // Only sandbox or verify restores fail on corruption: both set gives code 005,
                // verify alone 004, sandbox alone 003.
                if (sandbox | verify)
                {
                    if (ctx.CorruptBlocks > 0)
                    {
                        if (sandbox & verify)
                        {
                            throw new Exception("ALTERR_RESTORECORRUPTION_005");
                        }
                        else if (verify)
                        {
                            throw new Exception("ALTERR_RESTORECORRUPTION_004");
                        }
                        else
                        {
                            throw new Exception("ALTERR_RESTORECORRUPTION_003");
                        }
                    }
                }

                using (desc.Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Statistics and Telemetry"))
                {
                    desc.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Secondary backup telemetry: {telemetry}");
                }
            }
            catch
            {
                // Any exception from the try, including the ones raised above, is replaced by
                // OffsiteRestoreUnexpectedError wrapping the server error when one was recorded.
                if (serverException != null)
                {
                    throw new DedupException(DedupException.Codes.OffsiteRestoreUnexpectedError, serverException);
                }

                throw;
            }
            finally
            {
                // ended is set before the pulse below, so the woken worker sees it and returns.
                ended = true;

                if (skipCorrupt)
                {
                    desc.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"corrupt blocks encountered: {ctx.CorruptBlocks}");
                }

                ProgressEvent -= OnClientProgress;
                lock (progressLock)
                {
                    Monitor.PulseAll(progressLock);
                }
            }
        }

        /// <summary>
        /// Returns the deadline for the next trace. It logs and moves the deadline traceEvery past
        /// now only when the deadline has passed or the operation reports completion; otherwise it
        /// returns the deadline unchanged.
        /// </summary>
        private DateTime LogRestoreProgress(DateTime nextTraceTime, SecondaryProgressEventArgs args, ILogProvider logger)
        {
            DateTime now = DateTime.UtcNow;
            if (now >= nextTraceTime || args.IsOperationComplete)
            {
                // The cast makes this a floating division, so zero TotalUnits yields NaN or
                // infinity instead of throwing.
                double completion = (double)args.ProcessedUnits / args.TotalUnits;

                logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    $"Processed {args.ProcessedUnits} [{args.ProcessedUnits.FormatBytesAsHumanReadable()}] / " +
                    $"{args.TotalUnits} [{args.TotalUnits.FormatBytesAsHumanReadable()}]. {completion:P0} ");

                nextTraceTime = now + traceEvery;
            }

            return nextTraceTime;
        }

        /// <summary>
        /// Converts a client progress event into a Download-type server progress, replaces any
        /// pending value and wakes the worker.
        /// </summary>
        private void OnClientProgress(object sender, DedupProgressEventArgs e)
        {
            lock (progressLock)
            {
                pendingProgress = new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.Download, e.Progress.Current, e.Progress.Total);
                Monitor.PulseAll(progressLock);
            }
        }

        /// <summary>
        /// Reads an Int32 file count, then for each file its SourceFile record and a run of Int64
        /// offsets. Each offset either starts a block or, when equal to the file size, ends the
        /// list. Disposing the reader also closes the stream passed in.
        /// </summary>
        private static KeyValuePair<BaseMappingDatabase.SourceFile, List<BlockSource>>[] DecodeMapping(Stream stream)
        {
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                int sourceFiles = reader.ReadInt32();
                var results = new KeyValuePair<BaseMappingDatabase.SourceFile, List<BlockSource>>[sourceFiles];
                for (int i = 0; i < sourceFiles; i++)
                {
                    var sourcefile = new BaseMappingDatabase.SourceFile();
                    sourcefile.ReadFrom(reader);
                    var blocks = new List<BlockSource>();
                    results[i] = new KeyValuePair<BaseMappingDatabase.SourceFile, List<BlockSource>>(sourcefile, blocks);
                    BlockSource previous = null;
                    while (true)
                    {
                        long offset = reader.ReadInt64();
                        if (previous != null)
                        {
                            // A block's length is the next offset minus its own, with a negative
                            // offset first bit-complemented (~-4097 is 4096). For offsets 0 and
                            // 4096 followed by a size of 8192, both blocks get a length of 4096.
                            previous.PlaintextLength = (int)((offset < 0 ? ~offset : offset) - previous.OffsetInSource);
                        }

                        // The file size acts as the terminator, read after the last block so that
                        // block's length can be set.
                        if (offset == sourcefile.Size)
                        {
                            break;
                        }

                        previous = new BlockSource();
                        previous.ReadFromSecondary(reader, offset);
                        // Each block is tagged with the Id of the file it was read under.
                        previous.SourceFileId = (int)sourcefile.Id;
                        blocks.Add(previous);
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// Handles server progress events: stores any error and passes the event's Error, which may
        /// be null, to the channel being run, if there is one.
        /// </summary>
        private void RestoreOnProgress(object sender, SecondaryProgressEventArgs secondaryProgressEventArgs)
        {
            lock (channellock)
            {
                // A server progress event that carries an error records it in serverException; an
                // event without an error keeps an earlier one.
                if (secondaryProgressEventArgs.Error != null)
                {
                    serverException = secondaryProgressEventArgs.Error;
                }
                lock (channellock)
                {
                    channel?.PutError(secondaryProgressEventArgs.Error);
                }
            }
        }
    }
}
