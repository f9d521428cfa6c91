/*
 * Implements the writing end of data-transfer pipes: nested Filter classes that take byte packets
 * from InQueue and put them into a seed file, a delta or dump file, or the restore output. The
 * filters that define DoWork handle one packet per call and treat a null packet as end of input by
 * setting BreakLoop. Initialize opens the streams and databases they need, and Cleanup finishes
 * them and records sizes in ProcessDescriptor.FileSizes. In the two seed writers, treated packets
 * start with two ints, the treated length and the plain data length, and are placed as blocks
 * through a PagingStream inside transactions, while plain packets go straight to an AltFileStream.
 * Delta databases tie packets to file offsets: the delta and dump writers log where each packet
 * lands, and the absorb writer reads entries to decide where each packet goes.
 */
using System;
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.DataTransfer;
using static Lannoto.Contracts.Data.DataTransfer.DataTransferProperties;
using Lannoto.Providers.V6DT.Databases;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;
using Lannoto.Providers.V6DT.Paging;
using Lannoto.Providers.V6DT.Pipes;
using Lannoto.Base.IO;

namespace Lannoto.Providers.V6DT.Filters
{
    /// <summary>
    /// Holds only nested writer filter classes and has no state of its own, so the nested types
    /// share nothing through it.
    /// </summary>
    internal class LocalRdWriters
    {
        /// <summary>
        /// Writes a full copy of the incoming data to PipeDescriptor.FilesToOpen.Destination.
        /// Treated data goes through a PagingStream whose transaction stays open from Initialize
        /// until Cleanup; plain data goes straight to a file. It supports resume: while the stream
        /// reports ResumeRequired, packets are dropped and the pipe is signalled, and Resume
        /// rewinds the theoretical position to the offset the caller passes.
        /// </summary>
        public class LocalRdFullWriteSeed : Filter
        {
            /// <summary>
            /// Protected so derived writers can reach it. Initialize sets it to a PagingStream when
            /// treated and to a plain AltFileStream otherwise; it stays null until then, which
            /// Cleanup checks for.
            /// </summary>
            protected AltFileStream Stream;
            /// <summary>
            /// Chosen once in Initialize. It steers the stream type, the packet parsing in DoWork
            /// and the size bookkeeping in Cleanup.
            /// </summary>
            private bool treated;
            /// <summary>
            /// Sum of raw packet lengths taken from the queue, headers included for treated
            /// packets. For plain data, Cleanup uses a non-zero value to decide whether the file
            /// gets its end set and its sizes recorded.
            /// </summary>
            protected long RealTotalBytesWritten = 0;
            /// <summary>
            /// Plain-data position, advanced by each packet's data length when treated or by its
            /// full length when plain. It doubles as the offset at which the next treated block is
            /// written, and Resume overwrites it.
            /// </summary>
            protected long TheoreticalTotalBytesWritten = 0;

            public LocalRdFullWriteSeed(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            {
            }

            /// <summary>
            /// Delegates to the stream, so the resume point is whatever offset the stream itself
            /// reports.
            /// </summary>
            public override long ResumeOffset()
            {
                return Stream.ResumeOffset();
            }

            /// <summary>
            /// The paging stream is told to retry from the offset before the stream resumes.
            /// TheoreticalTotalBytesWritten is reset so that the next treated WriteBlock lands at
            /// that offset rather than after the dropped packets. RealTotalBytesWritten is not
            /// rewound, so real-byte progress keeps counting every packet already taken.
            /// </summary>
            public override void Resume(long offset)
            {
                if (treated)
                {
                    // The cast yields null when the stream is not a PagingStream, and the
                    // null-conditional call then skips the retry.
                    PagingStream pagingStream = Stream as PagingStream;
                    pagingStream?.Retry(offset);
                }

                TheoreticalTotalBytesWritten = offset;

                Stream.Resume();

                base.Resume(offset);
            }

            public override void Initialize()
            {
                // Initialize has to run before DoWork, Resume or ResumeOffset, because Stream is
                // only assigned here.
                string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

                FilterTrace(methodName,
                    "Opening file for writing with DT5_WriteToSeed: " +
                    PipeDescriptor.FilesToOpen.Destination, null);

                // Treated when the pipe is a server full backup whatever the treatment, or when
                // the primary treatment is not plaintext. For example, a local pipe with plaintext
                // treatment gives false and a plain file write.
                treated = PipeDescriptor.PipeType == PipeProperties.PipeType.ServerRdBackupFull ||
                          !Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(ProcessDescriptor.Treatments.PrimaryTreatment);

                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "Treated set as: " + treated.ToString(), null);

                // The destination folder is created when missing, so the stream opened below has a
                // folder to create its file in.
                if (!FolderOp.Exists(Paths.GetDirectoryName(PipeDescriptor.FilesToOpen.Destination)))
                {
                    FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Creating directory...", null);

                    FolderOp.Create(Paths.GetDirectoryName(PipeDescriptor.FilesToOpen.Destination));
                }

                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Opening stream...", null);

                if (!treated)
                {
                    Stream = new AltFileStream(PipeDescriptor.FilesToOpen.Destination, AltFileStream.OpenMode.ReadWriteCreate,
                        ProcessDescriptor.LogProvider, PipeDescriptor.StreamOptions);
                }
                else
                {
                    // Server full backups keep their paging database in the offsite temp folder;
                    // every other treated case uses the source temp folder.
                    string pagingDb = PipeDescriptor.PipeType == PipeProperties.PipeType.ServerRdBackupFull ?
                        ProcessDescriptor.FileNames.Offsite.TempFolder.PagingDb :
                        ProcessDescriptor.FileNames.Source.TempFolder.PagingDb;

                    // The transaction begun right after construction stays open through DoWork and
                    // is ended only in Cleanup.
                    Stream = new PagingStream(new PagingStreamConfiguration(pagingDb, false, true, false),
                        new CacheConfiguration(), PipeDescriptor.FilesToOpen.Destination, ProcessDescriptor.LogProvider,
                        PipeDescriptor.StreamOptions);

                    (Stream as PagingStream).BeginTransaction();

                    // The original length comes from the existing plaintext size on the server
                    // side and from the common source size otherwise. A null WcfOptions counts as
                    // not server side.
                    if (ProcessDescriptor.WcfOptions != null && ProcessDescriptor.WcfOptions.ServerSide)
                    {
                        (Stream as PagingStream).SetOriginalLength(ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext);
                    }
                    else
                    {
                        (Stream as PagingStream).SetOriginalLength(ProcessDescriptor.FileSizes.Source.CommonSourceFileSize);
                    }
                }

                FilterTrace(methodName, "Initialised", null);
            }

            /// <summary>
            /// Finishes the destination. A null Stream means Initialize never opened one, so
            /// nothing is done. The finally block closes the stream even if ending the transaction,
            /// reading sizes or setting the write time throws.
            /// </summary>
            internal override void Cleanup()
            {
                var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

                FilterTrace(methodName, "Entered filter cleanup...", null);

                if (Stream == null)
                {
                    FilterTrace(methodName, "Stream is null, cleanup complete.", null);
                    return;
                }

                try
                {
                    // Write retries are disabled before the finishing steps, whether or not DoWork
                    // already did so at end of input.
                    Stream.DisableWriteRetries();

                    if (treated)
                    {
                        FilterTrace(methodName, "Ending paging stream transaction...", null);

                        var pagingStream = Stream as PagingStream;

                        if (pagingStream != null)
                        {
                            // EndTransaction(false) closes the transaction Initialize opened.
                            // Afterwards the plaintext size is the paging stream's logical Length,
                            // while the treated size is the physical file size read from the
                            // handle, so the two can differ.
                            pagingStream.EndTransaction(false);

                            if (ProcessDescriptor.WcfOptions != null && ProcessDescriptor.WcfOptions.ServerSide)
                            {
                                ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedPlaintext =
                                    pagingStream.Length;
                                ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedTreated =
                                    FileOp.GetFileSize(Stream.GetStreamHandle());
                            }
                            else
                            {
                                ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedPlaintext =
                                    pagingStream.Length;
                                ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedTreated =
                                    FileOp.GetFileSize(Stream.GetStreamHandle());
                            }
                        }
                    }
                    else if (RealTotalBytesWritten != 0)
                    {
                        // Only reached for a plain file that received bytes. The end of file is
                        // set through the handle, and since the data is untreated the plaintext
                        // and treated sizes both get that one file size. A plain write that
                        // received nothing skips this and leaves the sizes as they were.
                        FilterTrace(methodName, "Setting end of file...", null);
                        FileOp.SetEndOfFile(Stream.GetStreamHandle());

                        if (ProcessDescriptor.WcfOptions != null && ProcessDescriptor.WcfOptions.ServerSide)
                        {
                            ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedPlaintext =
                                ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedTreated =
                                    FileOp.GetFileSize(Stream.GetStreamHandle());
                        }
                        else
                        {
                            ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedPlaintext =
                                ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedTreated =
                                    FileOp.GetFileSize(Stream.GetStreamHandle());
                        }
                    }

                    FilterTrace(methodName, "Setting file write time...", null);

                    // Both branches end by stamping the file's write time with the reader's source
                    // timestamp.
                    var timestamp = ProcessDescriptor.InternalTimestamps.ReaderSourceTime;

                    Stream.SetWriteFileTime(timestamp);
                }
                finally
                {
                    Stream.Close();

                    FilterTrace(methodName, "Cleanup complete.", null);
                }
            }

            /// <summary>
            /// Reports raw packet bytes unless the pipe asks for theoretical bytes, in which case
            /// it reports the plain-data position.
            /// </summary>
            public override long GetProgress()
            {
                return !PipeDescriptor.ProgressTheoreticalBytes
                    ? RealTotalBytesWritten
                    : TheoreticalTotalBytesWritten;
            }

            /// <summary>
            /// Returns the bytes taken from the queue, or zero for end of input or a dropped
            /// packet.
            /// </summary>
            protected override int DoWork()
            {
                WorkingBuffer = InQueue.Dequeue();

                if (WorkingBuffer == null)
                {
                    // End of input while a resume is still pending raises an error instead of
                    // ending normally.
                    if (Stream.ResumeRequired())
                    {
                        throw new Exception("ALTERR_DATA_FILTER_5334");
                    }

                    Stream.DisableWriteRetries();

                    BreakLoop = true;
                    return 0;
                }

                // While a resume is pending, each packet is dropped without touching either byte
                // total. Resume later resets the theoretical position to the offset it is given.
                if (Stream.ResumeRequired())
                {
                    FilterTrace("DoWork", "Skipped packet of length: " + WorkingBuffer.Length.ToString(), null);

                    return 0;
                }

                if (treated)
                {
                    // Treated packet layout: bytes 0-3 hold the treated length and bytes 4-7 the
                    // plain data length, both read with the platform byte order via BitConverter.
                    int dataLength = BitConverter.ToInt32(WorkingBuffer, sizeof(int));
                    int treatmentLength = BitConverter.ToInt32(WorkingBuffer, 0);

                    // The buffer must be exactly the treated length plus a two- or three-int
                    // header. For example, a treated length of 4096 accepts buffers of 4104 or
                    // 4108 bytes and fails any other length.
                    Enforce.Condition(treatmentLength + (2 * sizeof(int)) == WorkingBuffer.Length ||
                                      treatmentLength + (3 * sizeof(int)) == WorkingBuffer.Length,
                        "ALTERR_DATA_FILTER_642" + "|^|" +
                        PipeDescriptor.FilesToOpen.Source + "|^|" +
                        "Treated length in header = " + treatmentLength.ToString() +
                        ", buffer length = " + WorkingBuffer.Length.ToString() + ", original offset = " +
                        TheoreticalTotalBytesWritten.ToString());

                    // The whole buffer is passed along with the plain offset and the data length.
                    // If Stream is not a PagingStream, nothing is written but the position still
                    // advances.
                    if (Stream is PagingStream pagingStream)
                    {
                        pagingStream.WriteBlock(WorkingBuffer, TheoreticalTotalBytesWritten, dataLength);
                    }

                    // For example, starting at 0, packets with data lengths 65536 and 1000 put the
                    // next block at offset 66536.
                    TheoreticalTotalBytesWritten += dataLength;
                }
                else
                {
                    // Plain packets are raw data, so every byte goes to the file and both totals
                    // grow by the same amount.
                    Stream.Write(WorkingBuffer, 0, WorkingBuffer.Length);

                    TheoreticalTotalBytesWritten += WorkingBuffer.Length;
                }

                // A write can itself leave the stream needing a resume. The pipe is signalled so
                // it can call Resume, and later packets are dropped until it does.
                if (Stream.ResumeRequired() && PipeDescriptor.SignalResume != null)
                {
                    FilterTrace("DoWork",
                        "STREAM SIGNALLED THAT IT REQUIRES A RESUME. CURRENTLY AT OFFSET: " + Stream.ResumeOffset().ToString(), null);

                    PipeDescriptor.SignalResume.Set();
                }

                // Counted after the write, so a packet dropped above never reaches this line.
                RealTotalBytesWritten += WorkingBuffer.Length;

                return WorkingBuffer.Length;
            }
        }

        /// <summary>
        /// Writes incremental delta packets to the destination through the inherited
        /// HandleFragment. It records, in a delta database, the output offset and length of every
        /// packet in arrival order. It keeps its own treated flag and byte totals for progress and
        /// for the delta file sizes that Cleanup stores.
        /// </summary>
        public class LocalRdIncDeltaWriteVersion : LocalSimpleWriters.LocalSimpleWriteTreated
        {
            private Delta deltaDatabase;

            /// <summary>
            /// Only changes how theoretical bytes are counted; packets are written the same way
            /// either way.
            /// </summary>
            private bool treated = false;
            private long realTotalBytesWritten = 0;
            private long theoreticalTotalBytesWritten = 0;

            public LocalRdIncDeltaWriteVersion(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            {
            }

            /// <summary>
            /// Sets up OutputBuffer, the delta database and Stream directly, and does not call
            /// base.Initialize.
            /// </summary>
            public override void Initialize()
            {
                string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

                FilterTrace(methodName, "Initialising filter", null);

                // An 8 MiB staging buffer (8 * 1024 * 1024 bytes) for the inherited
                // HandleFragment.
                OutputBuffer = new byte[8388608];

                FilterTrace(methodName,
                    "Opening file for writing with DT5_WriteToSeed: " +
                    PipeDescriptor.FilesToOpen.Destination, null);

                // Treated for a server incremental delta pipe or for any non-plaintext primary
                // treatment.
                treated = PipeDescriptor.PipeType == PipeProperties.PipeType.ServerRdBackupIncrementalDelta ||
                          !Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(ProcessDescriptor.Treatments.PrimaryTreatment);

                // Only the local incremental delta pipe uses the source temp folder. Every other
                // pipe type, server ones included, gets the offsite treated database.
                string deltaDbPath =
                    PipeDescriptor.PipeType == PipeProperties.PipeType.LocalRdBackupIncrementalDelta ?
                        ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbTreated :
                        ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbTreatedS8;

                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "Treated set as: " + treated.ToString(), null);
                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "Delta DB Path set as: " + deltaDbPath, null);

                deltaDatabase = new Delta(deltaDbPath, ProcessDescriptor.LogProvider);
                // Opened with false here, as the dump writer does for the database it writes. The
                // absorb writer opens its databases with true before reading them.
                deltaDatabase.Open(false);

                FilterTrace(methodName, "Opening stream...", null);

                Stream = new AltFileStream(PipeDescriptor.FilesToOpen.Destination, AltFileStream.OpenMode.ReadWriteCreate,
                    ProcessDescriptor.LogProvider, PipeDescriptor.StreamOptions);

                FilterTrace(methodName, "Initialised", null);
            }

            /// <summary>
            /// Stores the byte totals as the delta file sizes: theoretical as plaintext and real as
            /// treated, under Offsite on the server side and Primary otherwise. The database is
            /// disposed before the stream closes, and both null checks let this run even if
            /// Initialize failed part way.
            /// </summary>
            internal override void Cleanup()
            {
                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...", null);

                if (ProcessDescriptor.WcfOptions != null && ProcessDescriptor.WcfOptions.ServerSide)
                {
                    ProcessDescriptor.FileSizes.Offsite.DeltaFileSizePlaintext =
                        theoreticalTotalBytesWritten;
                    ProcessDescriptor.FileSizes.Offsite.DeltaFileSizeTreated =
                        realTotalBytesWritten;
                }
                else
                {
                    ProcessDescriptor.FileSizes.Primary.DeltaFileSizePlaintext =
                        theoreticalTotalBytesWritten;
                    ProcessDescriptor.FileSizes.Primary.DeltaFileSizeTreated =
                        realTotalBytesWritten;
                }

                deltaDatabase?.Dispose();

                Stream?.Close();

                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Cleanup complete.", null);
            }

            public override long GetProgress()
            {
                return !PipeDescriptor.ProgressTheoreticalBytes
                    ? realTotalBytesWritten
                    : theoreticalTotalBytesWritten;
            }

            /// <summary>
            /// A null packet flushes the final fragment through the inherited HandleFragment before
            /// the loop ends. Any other packet is handed to HandleFragment first and then logged.
            /// </summary>
            protected override int DoWork()
            {
                WorkingBuffer = InQueue.Dequeue();

                if (WorkingBuffer == null)
                {
                    HandleFragment(true);

                    BreakLoop = true;
                    return 0;
                }

                HandleFragment();

                // The entry records the packet's start as the real total before that total is
                // advanced, so entries form a contiguous chain. For example, packets of 4104 and
                // 2056 bytes are logged at offsets 0 and 4104.
                deltaDatabase.Write(0, realTotalBytesWritten, 0, WorkingBuffer.Length);

                if (treated)
                {
                    // For treated packets, the plain length is the second header int in bytes 4-7,
                    // the same field the full writer reads.
                    theoreticalTotalBytesWritten += BitConverter.ToInt32(WorkingBuffer, sizeof(int));
                }
                else
                {
                    theoreticalTotalBytesWritten += WorkingBuffer.Length;
                }
                realTotalBytesWritten += WorkingBuffer.Length;

                return WorkingBuffer.Length;
            }
        }

        /// <summary>
        /// Applies an incremental delta onto an existing seed file. For treated data, Initialize
        /// first deletes the blocks listed in the plain delta database and the blocks past the new
        /// size, inside paging transactions. DoWork then pairs each incoming packet with the next
        /// delta entry and writes it at that entry's original offset. For plain data it seeks the
        /// existing file to each entry's offset and overwrites it in place, and Cleanup sets the
        /// final length.
        /// </summary>
        public class LocalRdIncAbsorbWriteSeed : Filter
        {
            private AltFileStream stream;
            private Delta deltaDatabase;

            private bool treated;
            /// <summary>
            /// Mirrors the plain stream's position from zero, so a relative seek can be computed as
            /// target minus runningOffset. For treated data it is advanced but never read.
            /// </summary>
            private long runningOffset;

            private long realTotalBytesWritten = 0;
            private long theoreticalTotalBytesWritten = 0;
            /// <summary>
            /// Counts treated WriteBlock calls, so DoWork can commit the paging transaction every
            /// 10000 blocks.
            /// </summary>
            private long transactionCount;

            public LocalRdIncAbsorbWriteSeed(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            {
                transactionCount = 0;
            }

            public override void Initialize()
            {
                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Initialising filter", null);

                // Treated for a server incremental absorb pipe or for any non-plaintext primary
                // treatment. The same pipe type also selects the offsite delta and paging
                // databases.
                treated = PipeDescriptor.PipeType == PipeProperties.PipeType.ServerRdBackupIncrementalAbsorb ||
                          !Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(ProcessDescriptor.Treatments.PrimaryTreatment);

                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "Treated set as: " + treated.ToString(), null);

                string deltaDbPath =
                    PipeDescriptor.PipeType == PipeProperties.PipeType.ServerRdBackupIncrementalAbsorb ?
                        ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbPlain :
                        ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain;

                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "Delta DB path set as: " + deltaDbPath, null);

                if (!treated)
                {
                    FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Opening plain stream...", null);

                    // Opened as an existing file, unlike the create mode the other writers use,
                    // because blocks are overwritten in place at their original offsets.
                    stream = new AltFileStream(PipeDescriptor.FilesToOpen.Destination,
                        AltFileStream.OpenMode.ReadWriteExisting,
                        ProcessDescriptor.LogProvider, PipeDescriptor.StreamOptions);
                }
                else
                {
                    string pagingDb =
                        PipeDescriptor.PipeType == PipeProperties.PipeType.ServerRdBackupIncrementalAbsorb ?
                            ProcessDescriptor.FileNames.Offsite.TempFolder.PagingDb :
                            ProcessDescriptor.FileNames.Source.TempFolder.PagingDb;

                    FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Opening paging stream...", null);

                    // Differs from the full writer's configuration only in the third argument. The
                    // paging stream wraps the existing seed at the destination.
                    stream = new PagingStream(new PagingStreamConfiguration(pagingDb, false, false, false),
                        new CacheConfiguration(), PipeDescriptor.FilesToOpen.Destination,
                        ProcessDescriptor.LogProvider, PipeDescriptor.StreamOptions);

                    FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Performing deletions",
                        null);

                    (stream as PagingStream).BeginTransaction();

                    FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Started transaction", null);

                    // A separate, short-lived handle on the same delta database is used for the
                    // deletion pass. It is disposed before the long-lived handle is opened at the
                    // end of Initialize.
                    using (Delta deletionDatabase = new Delta(deltaDbPath, ProcessDescriptor.LogProvider))
                    {
                        deletionDatabase.Open(true);

                        // The length is read once, before any deletion, so the cutoff below is the
                        // file length as it was before the delta.
                        long fileLength = (stream as PagingStream).Length;

                        FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Opened DB",
                            null);

                        var block = 0;
                        foreach (DeltaEntry deltaEntry in deletionDatabase.LoopDelta())
                        {
                            // Every 10000 entries, including the very first, the current
                            // transaction is committed with EndTransaction(true) and a new one
                            // begun, so each transaction holds at most 10000 deletions. At block 0
                            // this commits the transaction opened just above before any deletion
                            // has happened.
                            if (block % 10000 == 0)
                            {
                                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                                    "Processed: " + block.ToString() + " deletions. Deleting offset: " +
                                    deltaEntry.OrigOffset.ToString(), null);

                                (stream as PagingStream).EndTransaction(true);

                                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Starting new transaction",
                                    null);

                                (stream as PagingStream).BeginTransaction();

                                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Done",
                                    null);
                            }

                            block++;

                            // Abort is polled once per entry and surfaces as
                            // OperationCanceledException.
                            if (ProcessDescriptor.Control.Abort)
                            {
                                throw new OperationCanceledException("Aborted");
                            }

                            // Nothing past the length of the existing file is deleted.
                            if (deltaEntry.OrigOffset >= fileLength)
                            {
                                // The loop stops at the first such entry, so entries after it are
                                // not examined. For example, with a length of 1048576, an entry at
                                // offset 1048576 ends the pass.
                                break;
                            }

                            (stream as PagingStream).DeleteBlock(deltaEntry.OrigOffset, true);
                        }

                        FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Finished transaction",
                            null);
                    }

                    FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                        "Deleting blocks past end of file...", null);

                    // Blocks beyond the new size are removed and the original length is set. Both
                    // use the existing plaintext size on the server side or the common source size
                    // otherwise, the same choice the full writer makes.
                    if (ProcessDescriptor.WcfOptions != null && ProcessDescriptor.WcfOptions.ServerSide)
                    {
                        (stream as PagingStream).DeleteBlocksPastEndOfFile(ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext);
                        (stream as PagingStream).SetOriginalLength(ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext);
                    }
                    else
                    {
                        (stream as PagingStream).DeleteBlocksPastEndOfFile(ProcessDescriptor.FileSizes.Source.CommonSourceFileSize);
                        (stream as PagingStream).SetOriginalLength(ProcessDescriptor.FileSizes.Source.CommonSourceFileSize);
                    }

                    FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Ending transaction",
                        null);

                    (stream as PagingStream).EndTransaction(false);

                    // We need to open a new transaction here becuase the Cleanup() function below will call EndTransaction and if
                    // there is no current transaction this will throw.
                    (stream as PagingStream).BeginTransaction();

                    FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                        "Transaction complete", null);
                }

                // Both the plain and the treated path open this handle, which DoWork reads entries
                // from with GetNextEntry.
                deltaDatabase = new Delta(deltaDbPath, ProcessDescriptor.LogProvider);
                deltaDatabase.Open(true);

                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Initialised", null);
            }

            /// <summary>
            /// The delta database is released first, so it is closed even when the stream is null.
            /// The treated path ends the open transaction and records logical and physical sizes as
            /// the full writer does. The plain path sets the final length by seeking and setting
            /// end of file.
            /// </summary>
            internal override void Cleanup()
            {
                string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

                FilterTrace(methodName, "Entered filter cleanup...", null);

                deltaDatabase?.Dispose();

                if (stream == null)
                {
                    FilterTrace(methodName, "Stream is null, cleanup complete.", null);
                    return;
                }

                try
                {
                    if (treated)
                    {
                        FilterTrace(methodName, "Ending paging stream transaction...", null);

                        var pagingStream = stream as PagingStream;

                        if (pagingStream != null)
                        {
                            // End the transaction.
                            pagingStream.EndTransaction(false);

                            if (ProcessDescriptor.WcfOptions != null && ProcessDescriptor.WcfOptions.ServerSide)
                            {
                                ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedPlaintext =
                                    pagingStream.Length;
                                ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedTreated =
                                    FileOp.GetFileSize(pagingStream.GetStreamHandle());
                            }
                            else
                            {
                                ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedPlaintext =
                                    pagingStream.Length;
                                ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedTreated =
                                    FileOp.GetFileSize(pagingStream.GetStreamHandle());
                            }
                        }
                    }
                    else
                    {
                        FilterTrace(methodName, "Setting end of file...", null);

                        // Skipped when nothing was written, which leaves the file length
                        // untouched. Otherwise the relative seek moves from runningOffset to the
                        // common source size: for example, runningOffset 3000 and a size of 10000
                        // seek +7000 to land on 10000. Any other landing point throws.
                        if (theoreticalTotalBytesWritten > 0)
                        {
                            runningOffset = stream.Seek(ProcessDescriptor.FileSizes.Source.CommonSourceFileSize - runningOffset,
                                    System.IO.SeekOrigin.Current);

                            if (runningOffset != ProcessDescriptor.FileSizes.Source.CommonSourceFileSize)
                            {
                                throw new Exception("ALTERR_DATA_FILTER_312|^|" +
                                                    ProcessDescriptor.FileSizes.Source.CommonSourceFileSize.ToString() +
                                                    "|^|" + runningOffset.ToString());
                            }

                            FileOp.SetEndOfFile(stream.GetStreamHandle());
                        }

                        // The server side re-seeks to the existing plaintext size before the sizes
                        // are read, while the client re-seeks to the common source size. A seek
                        // that lands elsewhere throws with the destination path.
                        if (ProcessDescriptor.WcfOptions != null && ProcessDescriptor.WcfOptions.ServerSide)
                        {
                            // The file pointer needs to be in position when updating the file sizes.
                            if (stream.Seek(ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext,
                                System.IO.SeekOrigin.Begin) != ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext)
                            {
                                throw new Exception("ALTERR_DATA_FILTER_644|^|" + PipeDescriptor.FilesToOpen.Destination);
                            }

                            // Plain data has one size, so the plaintext and treated sizes both get
                            // the same file size.
                            ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedPlaintext =
                                ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedTreated =
                                    FileOp.GetFileSize(stream.GetStreamHandle());
                        }
                        else
                        {
                            if (stream.Seek(ProcessDescriptor.FileSizes.Source.CommonSourceFileSize,
                                System.IO.SeekOrigin.Begin) != ProcessDescriptor.FileSizes.Source.CommonSourceFileSize)
                            {
                                throw new Exception("ALTERR_DATA_FILTER_645|^|" + PipeDescriptor.FilesToOpen.Destination);
                            }

                            ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedPlaintext =
                                ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedTreated =
                                    FileOp.GetFileSize(stream.GetStreamHandle());
                        }
                    }

                    // Only non-server runs record the real bytes as the treated CBT change size,
                    // and they do so for both treated and plain data.
                    if (ProcessDescriptor.WcfOptions == null || !ProcessDescriptor.WcfOptions.ServerSide)
                    {
                        ProcessDescriptor.FileSizes.Source.ScanCbtChangesTreated =
                            realTotalBytesWritten;
                    }

                    FilterTrace(methodName, "Setting file write time...", null);

                    var lastWriteTime = ProcessDescriptor.InternalTimestamps.ReaderSourceTime;

                    stream.SetWriteFileTime(lastWriteTime);
                }
                finally
                {
                    stream.Close();

                    FilterTrace(methodName, "Cleanup complete.", null);
                }
            }

            /// <summary>
            /// Same choice as the other writers. For plain data both totals are equal, since DoWork
            /// assigns them together.
            /// </summary>
            public override long GetProgress()
            {
                return !PipeDescriptor.ProgressTheoreticalBytes
                    ? realTotalBytesWritten
                    : theoreticalTotalBytesWritten;
            }

            /// <summary>
            /// Packets and delta entries are consumed in lockstep, so the n-th packet is written at
            /// the n-th entry's offset. If the database runs out of entries first, the packet is
            /// dropped and 0 is returned without ending the loop.
            /// </summary>
            protected override int DoWork()
            {
                WorkingBuffer = InQueue.Dequeue();

                if (WorkingBuffer == null)
                {
                    BreakLoop = true;
                    return 0;
                }

                DeltaEntry deltaEntry = deltaDatabase.GetNextEntry() as DeltaEntry;

                if (deltaEntry == null)
                {
                    return 0;
                }

                if (!treated)
                {
                    // The seek is relative, by the gap between the entry and the current position.
                    // For example, runningOffset 4096 and an entry at 65536 seek +61440, and the
                    // returned absolute position becomes the new runningOffset.
                    if (runningOffset != deltaEntry.OrigOffset)
                    {
                        runningOffset = stream.Seek(deltaEntry.OrigOffset - runningOffset, System.IO.SeekOrigin.Current);
                    }
                    stream.Write(WorkingBuffer, 0, WorkingBuffer.Length);
                    // For plain data, both totals advance together by the written length.
                    theoreticalTotalBytesWritten = realTotalBytesWritten += WorkingBuffer.Length;
                    runningOffset += WorkingBuffer.Length;
                }
                else
                {
                    // Bytes 0-3 hold the treated length. Bytes 4-7 hold the plain length, which
                    // must equal the entry's OrigLength.
                    int treatmentLength = BitConverter.ToInt32(WorkingBuffer, 0);

                    Enforce.Condition(deltaEntry.OrigLength == BitConverter.ToInt32(WorkingBuffer, sizeof(int)),
                        "ALTERR_DATA_FILTER_646" + "|^|" +
                        PipeDescriptor.FilesToOpen.Source + "|^|" +
                        "Database length = " + deltaEntry.OrigLength.ToString() + ", header length = " +
                        BitConverter.ToInt32(WorkingBuffer, sizeof(int)).ToString() +
                        ", original offset = " + deltaEntry.OrigOffset.ToString());

                    // As in the full writer, a treated length of 4096 allows only buffers of 4104
                    // or 4108 bytes.
                    Enforce.Condition(WorkingBuffer.Length == treatmentLength + (2 * sizeof(int)) ||
                                      WorkingBuffer.Length == treatmentLength + (3 * sizeof(int)),
                        "ALTERR_DATA_FILTER_647" + "|^|" +
                        PipeDescriptor.FilesToOpen.Source + "|^|" +
                        "Buffer length = " + WorkingBuffer.Length.ToString() + ", header length = " + treatmentLength.ToString() +
                        ", original offset = " + deltaEntry.OrigOffset.ToString());

                    if (stream is PagingStream pagingStream)
                    {
                        // Block placement comes from the database entry rather than a running
                        // position, so the entries need not be contiguous.
                        pagingStream.WriteBlock(WorkingBuffer, deltaEntry.OrigOffset, deltaEntry.OrigLength);

                        transactionCount++;
                        // Commits every 10000 blocks, the same batch size as the deletion pass.
                        // The transaction ended in Cleanup therefore holds at most 9999 blocks.
                        if (transactionCount % 10000 == 0)
                        {
                            FilterTrace("DoWork", "Processing transaction: " + transactionCount.ToString(),
                                null);
                            pagingStream.EndTransaction(true);
                            pagingStream.BeginTransaction();
                        }
                    }

                    realTotalBytesWritten += WorkingBuffer.Length;
                    // Theoretical bytes count the plain length from the entry; real bytes count
                    // the whole packet with its header.
                    theoreticalTotalBytesWritten += deltaEntry.OrigLength;
                    runningOffset += WorkingBuffer.Length;
                }

                return WorkingBuffer.Length;
            }
        }

        /// <summary>
        /// Appends every packet unchanged to a newly created dump file. It logs each packet's
        /// offset and length in the offsite treated delta database, in the same way the delta
        /// version writer logs its output.
        /// </summary>
        public class LocalIncTranserWriteDump : Filter
        {
            private AltFileStream stream;
            private Delta deltaDatabase;
            private long realTotalBytesWritten;

            public LocalIncTranserWriteDump(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            {
                realTotalBytesWritten = 0;
            }

            public override void Initialize()
            {
                string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

                FilterTrace(methodName,
                    "Opening file for writing with DT5_WriteDump: " +
                    PipeDescriptor.FilesToOpen.Destination, null);

                // The destination folder is created when missing, as in the full seed writer.
                if (!FolderOp.Exists(Paths.GetDirectoryName(PipeDescriptor.FilesToOpen.Destination)))
                {
                    FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Creating directory...", null);

                    FolderOp.Create(Paths.GetDirectoryName(PipeDescriptor.FilesToOpen.Destination));
                }

                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Opening stream...", null);

                stream = new AltFileStream(PipeDescriptor.FilesToOpen.Destination, AltFileStream.OpenMode.ReadWriteCreate,
                    ProcessDescriptor.LogProvider, PipeDescriptor.StreamOptions);

                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Opening database...", null);

                // Always the offsite treated delta database, whatever the pipe type.
                deltaDatabase = new Delta(ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbTreated, ProcessDescriptor.LogProvider);
                deltaDatabase.Open(false);

                FilterTrace(methodName, "Initialised", null);
            }

            internal override void Cleanup()
            {
                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...", null);

                // The stream is closed before the database here, the reverse of the order in the
                // delta version writer.
                stream?.Close();

                deltaDatabase?.Dispose();

                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Cleanup complete.", null);
            }

            protected override int DoWork()
            {
                WorkingBuffer = InQueue.Dequeue();

                if (WorkingBuffer == null)
                {
                    BreakLoop = true;
                    return 0;
                }

                stream.Write(WorkingBuffer, 0, WorkingBuffer.Length);

                // Logged before the total advances, so each entry holds the packet's starting
                // offset in the dump. For example, 4104- and 2056-byte packets are logged at 0 and
                // 4104.
                deltaDatabase.Write(0, realTotalBytesWritten, 0, WorkingBuffer.Length);

                realTotalBytesWritten += WorkingBuffer.Length;

                return WorkingBuffer.Length;
            }
        }

        /// <summary>
        /// Restores to a disk file through the inherited treated writer. It changes only the
        /// WroteFileSize flag ahead of base initialization and the cleanup.
        /// </summary>
        public class LocalRdRestoreWriteDisk : LocalSimpleWriters.LocalSimpleWriteTreated
        {
            public LocalRdRestoreWriteDisk(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            {
            }

            public override void Initialize()
            {
                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Initialising filter", null);

                // The flag is set ahead of base.Initialize, so any use of it inside that call
                // already sees true.
                WroteFileSize = true;

                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Initialised, calling base...", null);

                base.Initialize();
            }

            /// <summary>
            /// Only closes the stream, without calling base.Cleanup.
            /// </summary>
            internal override void Cleanup()
            {
                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...", null);

                Stream?.Close();

                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Cleanup complete.", null);
            }
        }

        /// <summary>
        /// Writes restored data to ProcessDescriptor.Files.RestoreStream, batching packets in an 8
        /// MiB buffer that is flushed once it holds at least 2 MiB. When an extents database
        /// exists, offsets it reports as inactive are skipped by seeking, so incoming packets fill
        /// only active ranges.
        /// </summary>
        public class LocalRdRestoreWriteStream : Filter
        {
            /// <summary>
            /// Null when no extents database file exists; in that case every packet is written
            /// contiguously.
            /// </summary>
            private ActiveExtents activeExtents;

            /// <summary>
            /// Offset in the restore stream where the buffered bytes start. The logical write
            /// position is currentOffset plus internalOffset.
            /// </summary>
            private long currentOffset;
            /// <summary>
            /// Sum of packet byte lengths, counted before buffering, which GetProgress reports.
            /// </summary>
            private long activeBlocksWritten;

            private byte[] outputBuffer;
            /// <summary>
            /// Number of bytes pending in outputBuffer.
            /// </summary>
            private int internalOffset;

            public LocalRdRestoreWriteStream(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            {
                currentOffset = 0;
            }

            public override void Initialize()
            {
                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Initialising filter", null);

                if (FileOp.Exists(ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb))
                {
                    FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                        "Extents DB exists, opening " + ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb,
                        null);

                    activeExtents = new ActiveExtents(ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb,
                        ProcessDescriptor.LogProvider);
                    activeExtents.Open(true);
                }
                else
                {
                    FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                        "Extents DB " + ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb + " does not exist", null);

                    activeExtents = null;
                }

                internalOffset = 0;

                activeBlocksWritten = 0;

                outputBuffer = new byte[8388608];

                FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Initialised", null);
            }

            /// <summary>
            /// Releases only the extents database; the restore stream is not closed by this filter.
            /// </summary>
            internal override void Cleanup()
            {
                if (activeExtents != null)
                {
                    FilterTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Cleanup Extents DB", null);

                    activeExtents.Dispose();
                }
            }

            public override long GetProgress()
            {
                return activeBlocksWritten;
            }

            /// <summary>
            /// With finalTail, flushes whatever is pending, if anything. Otherwise it appends the
            /// packet and flushes once 2 MiB (2097152 bytes) or more are pending. Before an append
            /// fewer than 2 MiB are pending, so a packet of up to 6 MiB fits the 8 MiB buffer. For
            /// example, 1.5 MiB pending plus a 1 MiB packet gives 2.5 MiB, which is written and
            /// advances currentOffset by that amount.
            /// </summary>
            protected virtual void HandleFragment(bool finalTail = false)
            {
                if (finalTail)
                {
                    if (internalOffset != 0)
                    {
                        byte[] lastBuffer = new byte[internalOffset];

                        Buffer.BlockCopy(outputBuffer, 0, lastBuffer, 0, internalOffset);

                        ProcessDescriptor.Files.RestoreStream.Write(lastBuffer, 0, internalOffset);

                        currentOffset += internalOffset;

                        internalOffset = 0;
                    }
                }
                else
                {
                    Buffer.BlockCopy(WorkingBuffer, 0, outputBuffer, internalOffset, WorkingBuffer.Length);

                    internalOffset += WorkingBuffer.Length;

                    if (internalOffset >= 2097152)
                    {
                        byte[] buffer = new byte[internalOffset];
                        Buffer.BlockCopy(outputBuffer, 0, buffer, 0, internalOffset);

                        ProcessDescriptor.Files.RestoreStream.Write(buffer, 0, internalOffset);

                        currentOffset += internalOffset;

                        internalOffset = 0;
                    }
                }
            }

            /// <summary>
            /// Any inactive range at the logical position is skipped before the packet is counted
            /// and buffered, so the packet lands at the next active offset.
            /// </summary>
            protected override int DoWork()
            {
                // Grab the next packet we want to write.
                WorkingBuffer = InQueue.Dequeue();

                // Check for last packet.
                if (WorkingBuffer == null)
                {
                    FilterTrace("DoWork", "Breaking write stream loop", null);
                    FilterTrace("DoWork", "Current offset = " + currentOffset.ToString(), null);
                    FilterTrace("DoWork", "Internal offset = " + internalOffset.ToString(), null);
                    FilterTrace("DoWork", "We are writing a final " + internalOffset.ToString() + " bytes at position " + currentOffset.ToString(), null);

                    HandleFragment(true);

                    BreakLoop = true;

                    return 0;
                }

                if (activeExtents != null)
                {
                    long skippedBytes = 0;
                    // Walks forward from the logical position in steps of at most 128 KiB until it
                    // reaches an active offset.
                    while (!activeExtents.IsExtentActive(currentOffset + internalOffset + skippedBytes))
                    {
                        // Ensure the current offset is correct for the new buffer.
                        if (skippedBytes == 0)
                        {
                            // On the first inactive step the pending buffer is flushed.
                            // internalOffset is then zero and currentOffset equals the logical
                            // position before the seek below.
                            HandleFragment(true);
                        }

                        // Work out how many bytes we need to skip to skip the entire extent.
                        long extentsize = Math.Min(128 * 1024, (ProcessDescriptor.Options.Offsite ? ProcessDescriptor.FileSizes.Offsite.RestoreVersionSizePlainText : ProcessDescriptor.FileSizes.Primary.RestoreVersionSizePlainText) - (currentOffset + internalOffset + skippedBytes));

                        // The step is 128 KiB except near the end of the restore version, where it
                        // shrinks to the bytes left. For example, a 1,000,000-byte version at
                        // position 917,504 gives a step of 82,496, and that short step is logged.
                        // The version size is the offsite one when Options.Offsite is set and the
                        // primary one otherwise.
                        if (extentsize != (128 * 1024))
                        {
                            FilterTrace("DoWork", "Dealing with inactive block of size = " + extentsize.ToString(), null);
                            FilterTrace("DoWork", "Position = " + (currentOffset + internalOffset + skippedBytes).ToString(), null);
                        }

                        skippedBytes += extentsize;
                    }

                    // If skippedBytes is non-zero then we need to seek past some.
                    if (skippedBytes > 0)
                    {
                        // For example, currentOffset 5 MiB with two inactive 128 KiB steps moves
                        // to 5 MiB plus 256 KiB. The seek must land exactly there or an error is
                        // thrown.
                        currentOffset += skippedBytes;
                        if (ProcessDescriptor.Files.RestoreStream.Seek(currentOffset, System.IO.SeekOrigin.Begin) != currentOffset)
                        {
                            throw new Exception("ALTERR_DATA_FILTER_649",
                                new Exception("Cannot seek new offset of " + currentOffset.ToString()));
                        }
                    }
                }

                activeBlocksWritten += WorkingBuffer.Length;

                HandleFragment();

                return WorkingBuffer.Length;
            }
        }
    }
}
