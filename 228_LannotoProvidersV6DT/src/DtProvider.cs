/*
 * Runs one data transfer on a background thread and lets the caller poll its progress, result,
 * duration, exception and file sizes. The constructor copies a transfer descriptor into a shared
 * process descriptor. ProcessFile then starts DoWork, which builds the process, runs either a
 * single pipe or the process logic, and records the outcome in fields that the getters read.
 * Abort, pause and throttle requests are written into that same shared descriptor while work runs.
 * Separate helpers compare a local sampling database with the combined delta database and re-check
 * mismatched offsets for identical or single-bit-different data.
 */
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.Queues;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.V6DT.Databases;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;
using static Lannoto.Providers.V6DT.Filters.Treatment;
using Lannoto.Providers.V6DT.Paging;
using Lannoto.Providers.V6DT.Pipes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Lannoto.Providers.V6DT
{
    /// <summary>
    /// Provider for data transfer processing
    /// </summary>
    /// <seealso cref="Lannoto.Contracts.Interfaces.DataTransfer.IDataTransferProvider" />
    public class DtProvider : IDataTransferProvider
    {
        /// <summary>
        /// Written by DoWork on the worker thread and by ProcessFile and GetResult on the caller's
        /// thread. WaitForServerFirstPipeRunning polls it and stops waiting once it becomes Failed.
        /// </summary>
        private Lannoto.Contracts.Data.Controllers.BaseResult processResult;
        /// <summary>
        /// Shared state for the whole transfer: options, file names, sizes and the Control flags
        /// that the control methods set while the work runs.
        /// </summary>
        internal readonly ProcessDescriptor ProcessDescriptor;
        /// <summary>
        /// Set together with a Failed or Aborted result, wrapping the underlying cause where there
        /// is one, and handed out by GetException.
        /// </summary>
        private Exception processException;
        /// <summary>
        /// One instance lives for the provider's lifetime, and progress events pass this same
        /// object, so handlers holding it also see later updates.
        /// </summary>
        protected DataTransferProgress ProgressObject;
        /// <summary>
        /// Null until ProcessFile runs; GetDuration returns TimeSpan.MinValue while it is null.
        /// </summary>
        private DateTime? startTime;
        /// <summary>
        /// Fixed in the DoWork finally block; until then GetDuration measures elapsed time from
        /// startTime.
        /// </summary>
        private TimeSpan? processDuration;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Holds the pipe most recently created by RunPipePosition and is not cleared after that
        /// pipe runs; PushBlockFromRbt and GetBlockForFlr forward to it.
        /// </summary>
        private Pipe runningPipe;
        /// <summary>
        /// The DoWork thread; GetResult checks whether it is still alive.
        /// </summary>
        private Thread thread;

        /// <summary>
        /// When true, DoWork skips pushing an error message to the client after a failed or aborted
        /// server restore.
        /// </summary>
        private bool clientAbandonOperation;

        /// <summary>
        /// Initializes a new instance of the <see cref="DtProvider" /> class.
        /// </summary>
        /// <param name="dataTransferDescriptor">The data transfer descriptor.</param>
        /// <param name="backupServerProviderFactory">An optional BSP Factory instance which can be used to create a BSP instance when the descriptor has already been sent down to an execution context that needs to talk back e.g. the RDP agent.</param>
        public DtProvider(DataTransferDescriptor dataTransferDescriptor, IBackupServerProviderFactory backupServerProviderFactory = null)
        {
            // Build the process descriptor
            ProcessDescriptor = new ProcessDescriptor
            {
                Files = dataTransferDescriptor.Files,
                Options = dataTransferDescriptor.Options,
                Timestamps = dataTransferDescriptor.Timestamps,
                Treatments = dataTransferDescriptor.Treatments,
                WcfOptions = dataTransferDescriptor.WcfOptions,
                Details = dataTransferDescriptor.Details,
                TemporaryFolder = dataTransferDescriptor.TemporaryFolder,
                VerificationDatabase = dataTransferDescriptor.VerificationDatabase,
                CbtDatabase = dataTransferDescriptor.CbtDatabase,
                CbtDatabaseAllActive = dataTransferDescriptor.CbtDatabaseAllActive,
                LogProvider = dataTransferDescriptor.LogProvider,
                TimestampProvider = dataTransferDescriptor.TimestampProvider,
                BackupProvider = dataTransferDescriptor.BackupProvider,
                ProfileFolderProvider = dataTransferDescriptor.ProfileFolderProvider,
                BackupServerProviderFactory = backupServerProviderFactory
            };

            // Set the log provider
            logProvider = dataTransferDescriptor.LogProvider ?? new BlankLogProvider();

            // Use "Starting" as the default response
            processResult = BaseResult.Unknown;

            clientAbandonOperation = false;

            // Setup progress object
            ProgressObject = new DataTransferProgress
            {
                Current = 0,
                Total = 0,
                Phase = DataTransferPhase.Initialising,
                Identifier = ProcessDescriptor.WcfOptions == null ? "" : ProcessDescriptor.WcfOptions.FileId
            };
        }

        /// <summary>
        /// Writes a trace line labelled with the runtime type name, so subclasses log under their
        /// own type. The exception is passed on only when one is given.
        /// </summary>
        protected void Log(string methodName, string message, Exception ex = null)
        {
            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message, ex);
            }
        }

        /// <summary>
        /// Compares the local database of sampled offsets in stealth mode against the combined database supplied with the request.
        /// </summary>
        /// <param name="stealthModeDatabase">The path to the local sampling database.</param>
        /// <param name="mismatchedOffsetsToProcess">The offsets to later process that did not match on the remote side (capped to 100 offsets).</param>
        /// <param name="totalMismatchCount">The total count of mismatches.</param>
        /// <param name="totalMatches">The total match count between the sampling and combined databases (since only a sample can be taken, this number will always be smaller than the number of blocks in the needed to be transferred).</param>
        /// <returns>True if there were no mismatches, otherwise False (<see cref="totalMatches"/> and  <see cref="totalMismatchCount"/>); False if the comparison failed</returns>
        public bool StealthModeCompare(string stealthModeDatabase, out List<long> mismatchedOffsetsToProcess, out int totalMismatchCount, out int totalMatches)
        {
            // The out values get defaults first, so they hold something if the comparison throws.
            // On an exception the totals stay 0, but the list keeps any offsets already added.
            mismatchedOffsetsToProcess = new List<long>();

            totalMismatchCount = 0;
            totalMatches = 0;

            try
            {
                // Loop through the databases
                using (var thisDb = new Delta(stealthModeDatabase, logProvider))
                {
                    // The combined database is the one walked below; the local sampling database
                    // is only queried by offset.
                    using (var otherDb = new Delta(ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbCombined, logProvider))
                    {
                        thisDb.Open(true);
                        otherDb.Open(true);

                        int matchCount = 0;

                        int mismatchCount = 0;

                        foreach (var entry in otherDb.LoopDelta())
                        {
                            // Entries at or past the common source file size end the walk. With a
                            // size of 1000, an entry at 900 is compared and one at 1000 stops the
                            // loop.
                            if (entry.OrigOffset >= ProcessDescriptor.FileSizes.Source.CommonSourceFileSize)
                            {
                                Log(MethodBase.GetCurrentMethod().Name, "Reached end of file at offset: " + entry.OrigOffset);
                                break;
                            }
                            
                            // Despite its name, this entry comes from the local sampling database,
                            // looked up at the combined entry's original offset.
                            var otherEntry = thisDb.GetEntryForOffset(entry.OrigOffset);

                            // An OrigOffset of -1 means the local database has no entry at that
                            // offset. A present entry whose original length differs also counts as
                            // a mismatch.
                            if (otherEntry.OrigOffset == -1 || otherEntry.OrigLength != entry.OrigLength)
                            {
                                // Only the first 100 mismatched offsets are kept for later
                                // processing, but every mismatch is counted; for example, 250
                                // mismatches give a list of 100 and a total of 250.
                                if (mismatchedOffsetsToProcess.Count < 100)
                                {
                                    Log(MethodBase.GetCurrentMethod().Name, "ADDING MISMATCH at offset: " + entry.OrigOffset);
                                    mismatchedOffsetsToProcess.Add(entry.OrigOffset);
                                }
                                mismatchCount++;
                            }
                            else
                            {
                                matchCount++;
                            }
                        }

                        totalMismatchCount = mismatchCount;
                        totalMatches = matchCount;

                        Log(MethodBase.GetCurrentMethod().Name, "Stealth mode summary: Matches = " + matchCount + ", mismatches = " + mismatchCount);
                    }
                }

                // True only when no mismatch was counted, which includes an empty combined
                // database with zero matches.
                return totalMismatchCount == 0;
            }
            catch (Exception ex)
            {
                // Any failure opening or reading either database is logged and reported as false,
                // the same as a mismatch result.
                Log(MethodBase.GetCurrentMethod().Name, "CANNOT CREATE STEALTH MODE FILE", ex);
                return false;
            }
        }

        /// <summary>
        /// Pushes one buffer through a running filter attached to these queues and returns its
        /// single output. It waits a fixed second after enqueuing instead of blocking on the
        /// output, then requires exactly one item in the output queue. A filter slower than a
        /// second, or one that emits zero or several buffers, makes this throw.
        /// </summary>
        private byte[] FilterRoundRobin(BlockingQueue<byte[]> inQueue, BlockingQueue<byte[]> outQueue, byte[] buffer)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            
            Log(methodName, "Enqueuing data");
            inQueue.Enqueue(buffer);
            Log(methodName, "Enqueued");
            Thread.Sleep(1000);

            if (outQueue.CurrentCount != 1)
            {
                throw new Exception("Cannot dequeue");
            }

            Log(methodName, "Dequeueing..");
            var outBuffer = outQueue.Dequeue();
            Log(methodName, "Dequeued");
            return outBuffer;
        }

        /// <summary>
        /// Re-reads each given offset from the latest data and from the delta file, and counts the
        /// offsets whose two copies are identical or differ in exactly one bit. Any exception is
        /// logged and swallowed. totalOneBitMismatches then holds the count reached before the
        /// failure, and the remaining offsets are not examined.
        /// </summary>
        public void ProcessDtCbtMismatch(List<long> offsets, out int totalOneBitMismatches)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            logProvider.StartRegion(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), "****************** LOGGING CBT MISMATCH ******************");

            // Assigned before the try so the out value is defined even when the first step throws.
            totalOneBitMismatches = 0;
            // Counts dumped offsets across the loop. The post-increment test below lets values 0
            // to 9 through, so at most 10 byte dumps are logged.
            int mismatchLogs = 0;
            try
            {
                // Plaintext data is read straight from the latest file at the plaintext offset;
                // any other treatment goes through the paging stream and the restore filters.
                if (Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(ProcessDescriptor.Treatments.PrimaryTreatment))
                {
                    Log(methodName, "Treatment is plaintext");
                    // For plaintext, we can use the BIG filestream (as we only need to seek to by block.. akin to paging stream)
                    using (var latestStream = new AltFileStream(ProcessDescriptor.FileNames.Primary.Main.PrimaryTs, AltFileStream.OpenMode.OpenExisting, logProvider, new StreamOptions()))
                    {
                        using (var deltaFile = new AltFileStream(ProcessDescriptor.FileNames.Primary.Main.DeltaFile, AltFileStream.OpenMode.OpenExisting, logProvider, new StreamOptions()))
                        {
                            using (var deltaBlocks = new Delta(ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbCombined, logProvider))
                            {
                                Log(methodName, "Opened streams");
                                deltaBlocks.Open(true);
                                Log(methodName, "Opened database");
                                
                                foreach (var offset in offsets)
                                {
                                    Log(methodName, "Handling offset: " + offset);
                                    // The latest file is addressed by the plaintext offset itself,
                                    // while the delta file below is addressed by the entry's
                                    // treated offset.
                                    latestStream.Seek(offset, SeekOrigin.Begin);
                                    Log(methodName, "Seeked to offset on latest");

                                    // No check is made here for a missing entry; the treated
                                    // offset and length are used as returned.
                                    var deltaEntry = deltaBlocks.GetEntryForOffset(offset);
                                
                                    Log(methodName, "Seeking to delta offset: " + deltaEntry.TreatedOffset + " for length " + deltaEntry.TreatedLength);
                                    deltaFile.Seek(deltaEntry.TreatedOffset, SeekOrigin.Begin);
                                    Log(methodName, "Seeked to offset on delta");

                                    // Reads up to 131072 bytes, fewer near the end of the file.
                                    // With a length of 200000 and an offset of 131072, 68928 bytes
                                    // are requested.
                                    var latestOffsetBytes = new byte[Math.Min(131072, latestStream.Length - offset)];
                                    // A short read is treated as a failure rather than retried,
                                    // and ends the whole method through the outer catch.
                                    var latestBytesRead = latestStream.Read(latestOffsetBytes, 0, latestOffsetBytes.Length);
                                    if (latestBytesRead != latestOffsetBytes.Length)
                                    {
                                        throw new Exception("COULD ONLY READ: " + latestBytesRead + " BYTES FROM LATEST FILE - REQUESTED SIZE = " + latestOffsetBytes.Length);
                                    }
                                    Log(methodName, "Read latest bytes");

                                    // The delta copy is read at its treated length. This must
                                    // equal the latest read length, or the comparison throws.
                                    var previousOffsetBytes = new byte[deltaEntry.TreatedLength];
                                    var previousBytesRead = deltaFile.Read(previousOffsetBytes, 0, previousOffsetBytes.Length);
                                    if (previousBytesRead != previousOffsetBytes.Length)
                                    {
                                        throw new Exception("COULD ONLY READ: " + previousBytesRead + " BYTES FROM DELTA FILE - REQUESTED SIZE = " + previousOffsetBytes.Length);
                                    }
                                    Log(methodName, "Read delta bytes");

                                    if (mismatchLogs++ <= 9)
                                    {
                                        Log(methodName, "OffsetDumpCount: " + mismatchLogs);
                                        Log(methodName, "LATEST BYTES");
                                        Log(methodName, BitConverter.ToString(latestOffsetBytes));
                                        Log(methodName, "PREVIOUS BYTES");
                                        Log(methodName, BitConverter.ToString(previousOffsetBytes));
                                    }

                                    // Each offset whose copies match or differ by a single bit
                                    // adds one to the count; other differences are only logged.
                                    if (CbtCheckForOneBitDifferenceInOffset(latestOffsetBytes, previousOffsetBytes))
                                    {
                                        Log(methodName, "One bit difference OR identical streams between latest and previous data in offset " + offset);
                                        totalOneBitMismatches += 1;
                                    }
                                }
                                Log(methodName, "TotalOneBitMismatches count: " + totalOneBitMismatches);
                            }
                        }
                    }
                }
                else
                {
                    Log(methodName, "Treatment is NOT plaintext");
                    // Initialise the paging stream, using appropriate object descriptors
                    using (var pagingStreamLatest = new PagingStream(new PagingStreamConfiguration(ProcessDescriptor.FileNames.Source.TempFolder.PagingDb, true, false, false), new CacheConfiguration(new Range[] { }), ProcessDescriptor.FileNames.Primary.Main.PrimaryTs, logProvider, new StreamOptions(), false))
                    {
                        using (var deltaFile = new AltFileStream(ProcessDescriptor.FileNames.Primary.Main.DeltaFile, AltFileStream.OpenMode.OpenExisting, logProvider, new StreamOptions()))
                        {
                            using (var deltaBlocks = new Delta(ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbCombined, logProvider))
                            {
                                Log(methodName, "Opened streams");
                                deltaBlocks.Open(true);
                                Log(methodName, "Opened database");
                                
                                foreach (var offset in offsets)
                                {
                                    Log(methodName, "Handling offset: " + offset);
                                    
                                    var deltaEntry = deltaBlocks.GetEntryForOffset(offset);
                                    Log(methodName, "Seeking to delta offset: " + deltaEntry.TreatedOffset + " for length " + deltaEntry.TreatedLength);
                                    deltaFile.Seek(deltaEntry.TreatedOffset, SeekOrigin.Begin);
                                    Log(methodName, "Seeked to offset on delta");

                                    // The paging stream returns the whole block for this offset,
                                    // so no separate seek on the latest data is needed.
                                    var latestOffsetBytes = pagingStreamLatest.ReadBlock(offset);
                                    Log(methodName, "Read latest bytes");
                                    
                                    var previousOffsetBytes = new byte[deltaEntry.TreatedLength];
                                    var previousBytesRead = deltaFile.Read(previousOffsetBytes, 0, previousOffsetBytes.Length);
                                    if (previousBytesRead != previousOffsetBytes.Length)
                                    {
                                        throw new Exception("COULD ONLY READ: " + previousBytesRead + " BYTES FROM DELTA FILE - REQUESTED SIZE = " + previousOffsetBytes.Length);
                                    }
                                    Log(methodName, "Read delta bytes");
                                    
                                    // Set before the filters are constructed from the descriptor,
                                    // and reset in the finally block so the flag does not stay set
                                    // after this method.
                                    ProcessDescriptor.Options.Restore = true;
                                    // New filters and queues are created for every offset. The
                                    // compression filter is built here but only started after the
                                    // optional encryption stage.
                                    var compressionFilter = new Compress(ProcessDescriptor, new PipeDescriptor(PipeProperties.PipeType.ClientSimpleRestore));
                                    BlockingQueue<byte[]> inQueue, outQueue;

                                    if (Lannoto.Contracts.Data.DataTransfer.Treatment.IsEncrypted(ProcessDescriptor.Treatments.PrimaryTreatment))
                                    {
                                        Log(methodName, "Initialising encryption filter");
                                        // Capacity-1 queues match FilterRoundRobin, which sends
                                        // one buffer at a time and expects exactly one back.
                                        var compressQueue = new BlockingQueue<byte[]>(1);
                                        var compressQueueOut = new BlockingQueue<byte[]>(1);

                                        var encryptionFilter = new Encrypt(ProcessDescriptor, new PipeDescriptor(PipeProperties.PipeType.ClientSimpleRestore));
                                        encryptionFilter.Initialize();
                                        encryptionFilter.Attach(compressQueue, compressQueueOut);
                                        encryptionFilter.Start();

                                        Log(methodName, "Processing encrypted data");
                                        // The latest block and the delta bytes pass through the
                                        // same filter in turn, so both are compared after
                                        // identical processing.
                                        latestOffsetBytes = FilterRoundRobin(compressQueue, compressQueueOut, latestOffsetBytes);
                                        previousOffsetBytes = FilterRoundRobin(compressQueue, compressQueueOut, previousOffsetBytes);
                                        Log(methodName, "Closing queue");
                                        // The encryption filter's queue is closed after both
                                        // buffers, before the compression stage runs on its
                                        // outputs.
                                        encryptionFilter.CloseQueue(false);
                                        Log(methodName, "Closed");
                                    }


                                    Log(methodName, "Initialising compression filter");
                                    inQueue = new BlockingQueue<byte[]>(1);
                                    outQueue = new BlockingQueue<byte[]>(1);
                                    compressionFilter.Initialize();
                                    compressionFilter.Attach(inQueue, outQueue);
                                    compressionFilter.Start();

                                    Log(methodName, "Processing compressed data");
                                    // Runs after the encryption stage when there was one, so the
                                    // buffers reaching this filter are that stage's outputs.
                                    latestOffsetBytes = FilterRoundRobin(inQueue, outQueue, latestOffsetBytes);
                                    previousOffsetBytes = FilterRoundRobin(inQueue, outQueue, previousOffsetBytes);
                                    Log(methodName, "Closing queue");
                                    compressionFilter.CloseQueue(false);
                                    Log(methodName, "Closed");

                                
                                    if (mismatchLogs++ <= 9)
                                    {
                                        Log(methodName, "OffsetDumpCount: " + mismatchLogs);
                                        Log(methodName, "LATEST BYTES");
                                        Log(methodName, BitConverter.ToString(latestOffsetBytes));
                                        Log(methodName, "PREVIOUS BYTES");
                                        Log(methodName, BitConverter.ToString(previousOffsetBytes));
                                    }
                                    
                                    if (CbtCheckForOneBitDifferenceInOffset(latestOffsetBytes, previousOffsetBytes))
                                    {
                                        Log(methodName, "One bit difference OR identical streams between latest and previous data in offset " + offset);
                                        totalOneBitMismatches += 1;
                                    }
                                }
                                Log(methodName, "TotalOneBitMismatches count: " + totalOneBitMismatches);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown; the caller gets no signal beyond the partial
                // count.
                Log(methodName, "CANNOT LOG CBT MISMATCH", ex);
            }
            finally
            {
                // Cleared on every exit, including after an exception, so later work is not left
                // with Restore set.
                ProcessDescriptor.Options.Restore = false;
                logProvider.EndRegion(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), "****************** LOGGING CBT MISMATCH ******************");
            }
        }
        
        // RDT Expander will push down blocks from RBT
        public void PushBlockFromRbt(byte[] block)
        {
            // Silently drops the block when no pipe has been created yet.
            if (runningPipe == null)
                return;
            runningPipe.PushBlockFromRbt(block);
        }

        // Top level needs this call - for FLR
        public byte[] GetBlockForFlr(long origOffset)
        {
            // Unlike PushBlockFromRbt, this throws when no pipe exists, because a block must be
            // returned.
            if (runningPipe == null)
                throw new Exception("ALTERR_DTPROVIDER_451");
            return runningPipe.GetBlockForFlr(origOffset);
        }

        // Will verify based on the absolute Db path - calls into verification database
        /// <summary>
        /// Verifies the database.
        /// </summary>
        /// <param name="currentPath">The current path string.</param>
        /// <param name="dbKeyPath">The database key path string.</param>
        /// <param name="treated">if set to <c>true</c> the currentPath is the full path to the treated file, otherwise false for the input plaintext file.</param>
        public void VerifyDatabase(string currentPath, string dbKeyPath, bool treated)
        {
            // Each call opens the verification database afresh in the temporary folder and
            // disposes it before returning.
            using (var verifyDb = new Verification(ProcessDescriptor.VerificationDatabase, logProvider))
            {
                verifyDb.Open(ProcessDescriptor.TemporaryFolder);
                verifyDb.VerifyDb(dbKeyPath, currentPath, treated);
            }
        }

        /// <summary>
        /// Reads the stored plaintext and treated checksums recorded under the given key.
        /// </summary>
        public void GetVerificationData(string dbKeyPath, out string plaintextHash, out string treatedHash)
        {
            using (var verifyDb = new Verification(ProcessDescriptor.VerificationDatabase, logProvider))
            {
                verifyDb.Open(ProcessDescriptor.TemporaryFolder);
                var existingHashes = verifyDb.GetChecksums(dbKeyPath);

                plaintextHash = existingHashes.PlainHash;
                treatedHash = existingHashes.TreatedHash;
            }
        }

        /// <summary>
        /// Stores both checksums under the key and marks the update successful before the database
        /// is disposed.
        /// </summary>
        public void SetVerificationData(string dbKeyPath, string plaintextHash, string treatedHash)
        {
            using (var verifyDb = new Verification(ProcessDescriptor.VerificationDatabase, logProvider))
            {
                verifyDb.Open(ProcessDescriptor.TemporaryFolder);
                verifyDb.UpdateDb(dbKeyPath, plaintextHash, treatedHash);
                // Set only after UpdateDb returns, so an exception in UpdateDb leaves it unset
                // when the database is disposed.
                verifyDb.SuccessfulUpdate = true;
            }
        }

        /// <summary>
        /// Sets the client data transfer descriptor, received back from the client for a pull backup.
        /// </summary>
        /// <param name="clientDataTransferDescriptor">The client data transfer descriptor.</param>
        public void SetClientDataTransferDescriptor(ClientDataTransferDescriptor clientDataTransferDescriptor)
        {
            // Requires ProcessDescriptor.ProcessLogic to be set, because it is dereferenced
            // without a check.
            ProcessDescriptor.ProcessLogic.ClientDataTransferDescriptor = clientDataTransferDescriptor;
        }

        /// <summary>
        /// Gets the server data transfer descriptor.
        /// </summary>
        /// <returns></returns>
        public ServerDataTransferDescriptor GetServerDataTransferDescriptor()
        {
            // Same requirement as above; a new server descriptor is built by the process logic on
            // each call.
            return ProcessDescriptor.ProcessLogic.BuildServerDescriptorObject();
        }

        public void WaitForServerFirstPipeRunning()
        {
            // 27000 / 10 gives 2700 attempts of 100 ms each, roughly 270 seconds before giving up.
            const int timeout = 27000 / 10;
            var attempts = timeout;
            // The lock is held for the whole wait. Other code locking ExchangeDescriptorsLock
            // waits until the pipe runs, the process fails or the timeout throws.
            lock (ProcessDescriptor.Control.ExchangeDescriptorsLock)
            {
                // Stops waiting early once DoWork records a failure, so a failed process returns
                // here without error instead of timing out.
                while (!ProcessDescriptor.Control.PipeRunning && processResult != BaseResult.Failed)
                {
                    Thread.Sleep(100);
                    if (attempts-- < 1)
                        throw new Exception("ALTERR_DTPROVIDER_452");    // Driver did not respond in time for TCP connection..
                }
            }
        }

        /// <summary>
        /// Occurs when [data transfer progress event].
        /// </summary>
        public event EventHandler<DataTransferProgressEventArgs> DataTransferProgressEvent;

        /// <summary>
        /// Processes the file.
        /// </summary>
        /// <param name="sender">The sender.</param>
        public void ProcessFile(string sender = "")
        {
            // Starts DoWork in the background and returns almost at once; callers then poll
            // GetResult, GetProgress and GetDuration.
            try
            {
                // Taken before the thread starts, so the duration includes thread start-up.
                startTime = DateTime.Now;

                if (ProcessDescriptor == null)
                    throw new NullReferenceException("Data Transfer Descriptor object is null");

                // Start a thread to process the file
                thread = new Thread(DoWork)
                {
                    IsBackground = true,
                    Name = "DTProcess: " + sender
                };
                thread.Start();
                // The result becomes InProgress only after Start succeeds. If creating or starting
                // the thread throws, the catch marks the result Failed instead.
                processResult = BaseResult.InProgress;

                // Give thread some time to start
                Thread.Sleep(100);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "DT Exception in Process File - could not start DoWork thread");
                processResult = BaseResult.Failed;
                processException = new Exception("ALTERR_DTPROVIDER_001", ex);
            }
        }

        /// <summary>
        /// Creates and runs the pipe for one descriptor position, forwarding its progress while it
        /// runs, then dumps the descriptor to the log. It is also passed to
        /// ProcessDescriptorBuilder as a callback.
        /// </summary>
        private void RunPipePosition(int position)
        {
            var pd = ProcessDescriptor.PipeDescriptors[position];
            // runningPipe is replaced here, so PushBlockFromRbt and GetBlockForFlr reach the pipe
            // of the latest position run.
            runningPipe = new Pipe(ProcessDescriptor, pd.PipeType);
            runningPipe.CreateFilters();

            // The handler is detached after Run returns. If Run throws, it stays attached and the
            // dump below is skipped.
            runningPipe.ProgressEvent += pipe_ProgressEvent;
            runningPipe.Run();
            runningPipe.ProgressEvent -= pipe_ProgressEvent;

            logProvider.StartRegion(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "POST - PIPE DT DESCRIPTOR DUMP - Position = " + position + " (" + pd.PipeType + ")");
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), ProcessDescriptor.ToString());
            logProvider.EndRegion(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "");
        }

        /// <summary>
        /// Dumps every stored checksum pair to the log for reverse-delta runs. All failures are
        /// logged and swallowed, so the outcome of DoWork is not changed.
        /// </summary>
        private void LogVerificationChecksums()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            try
            {
                // Only log verification data on delta
                if (ProcessDescriptor.Options.ReverseDelta)
                {
                    if (FileOp.Exists(ProcessDescriptor.VerificationDatabase))
                    {
                        using (var verifyDb = new Verification(ProcessDescriptor.VerificationDatabase, logProvider))
                        {
                            verifyDb.Open(ProcessDescriptor.TemporaryFolder);
                            logProvider.StartRegion(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), "VERIFICATION CHECKSUM DATA");
                            
                            try
                            {
                                foreach (var entry in verifyDb.GetAllChecksums())
                                {
                                    var verifyDbEntry = entry as VerifyDbEntry;
                                    if (verifyDbEntry != null)
                                    {
                                        Log(methodName, "PLAIN: " + verifyDbEntry.PlainHash + " TREATED: " + verifyDbEntry.TreatedHash + " FILE: " + verifyDbEntry.FileName);
                                    }
                                }
                            }
                            finally
                            {
                                // The region is closed even if reading entries throws, keeping log
                                // regions balanced.
                                logProvider.EndRegion(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), "VERIFICATION CHECKSUM DATA");
                            }
                        }
                    }
                    else
                    {
                        Log(methodName, "Verification checksum data file does not exist.");
                    }
                }
                else
                {
                    Log(methodName, "Not a delta file - no verification checksum data");
                }
            }
            catch (Exception ex)
            {
                Log(methodName, "CANNOT LOG VERIFICATION DATA - THIS ERROR WILL NOT STOP BACKUP", ex);
            }
        }

        /// <summary>
        /// Runs on the worker thread and sets the final result; the only other places that set it
        /// are start-up failures and the dead-thread check in GetResult. The outcome maps to
        /// Success, to Aborted for OperationCanceledException, or to Failed for any other
        /// exception. Verification checksums are logged on each of these paths.
        /// </summary>
        private void DoWork()
        {
            var methodName = MethodInfo.GetCurrentMethod().Name;
            try
            {
                // Build the process file
                ProcessDescriptorBuilder.BuildProcessDescriptor(ProcessDescriptor, ProgressObject, RunPipePosition);

                // The descriptor is dumped after the build, so the log shows the values the
                // process runs with.
                logProvider.StartRegion(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), "PRE-PROCESS DT DESCRIPTOR DUMP");
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), ProcessDescriptor.ToString());
                logProvider.EndRegion(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), "");

                // Without process logic, only pipe position 0 runs: the phase is set to
                // DataRestore or Transfer from the Restore option, then to Finalised. Otherwise
                // RunProcess does the work and the phase is not changed here.
                if (ProcessDescriptor.ProcessLogic == null)
                {
                    ProgressObject.Phase = ProcessDescriptor.Options.Restore ? DataTransferPhase.DataRestore : DataTransferPhase.Transfer;
                    RunPipePosition(0);
                    ProgressObject.Phase = DataTransferPhase.Finalised;
                }
                else
                {
                    ProcessDescriptor.ProcessLogic.RunProcess();
                }

                LogVerificationChecksums();

                // Finish the process
                processResult = BaseResult.Success;
                
            }
            catch (OperationCanceledException)
            {
                Log(methodName, "DT Exception - Dealing with Operation Canceled Exception");

                LogVerificationChecksums();

                // An aborted run keeps a fresh exception with the message ABORTED, not the
                // original cancellation exception.
                processResult = BaseResult.Aborted;
                processException = new OperationCanceledException("ABORTED");
            }
            catch (Exception ex)
            {
                Log(methodName, "DT Exception - Dealing with DoWork Top Level Exception", ex);

                LogVerificationChecksums();

                processResult = BaseResult.Failed;
                // The original exception becomes the inner exception of the wrapper returned by
                // GetException.
                processException = new Exception("ALTERR_DTPROVIDER_003", ex);
            }
            finally
            {
                // There is an issue where some errors I throw in the DT driver are not getting back to the top layer
                // and generally trigger a silent failure. Hence to put it back on the client, I will write and error message
                // into a RAM file and have the client DT driver catch and pick this up.. 
                if (processResult != BaseResult.Success && !clientAbandonOperation)
                {
                    // Only the two server restore process types push an error to the client;
                    // failures of any other type are reported only through GetResult and
                    // GetException.
                    if (ProcessDescriptor.ProcessType == ProcessProperties.ProcessType.ServerSimpleRestore ||
                        ProcessDescriptor.ProcessType == ProcessProperties.ProcessType.ServerRdRestore)
                    {
                        try
                        {
                            Log(methodName, "DT Exception - this is a Server Restore - attempting to enqueue error message");

                            // The message is built from processException, which the catch blocks
                            // above have already set.
                            var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, processException, "", ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Error, false);

                            var serializedBase64Text = ErrorMessageHandler.ConvertToBase64String(new List<ErrorMessage>{errorMessage});

                            // The serialized message goes along with cancelling the download queue
                            // for this file id; failures here are logged and do not change the
                            // result.
                            ProcessDescriptor.WcfOptions.PushToClient.CancelDownloadQueue(ProcessDescriptor.WcfOptions.FileId, serializedBase64Text);
                        }
                        catch (Exception ex)
                        {
                            Log(methodName, "Could not cancel download queue", ex);
                        }
                    }
                }

                // Measured from startTime, which ProcessFile sets before starting this thread; the
                // MinValue fallback covers a null start time.
                processDuration = startTime == null ? TimeSpan.MinValue : DateTime.Now.Subtract((DateTime)startTime);
            }
        }

        /// <summary>
        /// Runs on the thread that raises the pipe's progress event. It updates the shared progress
        /// object and raises DataTransferProgressEvent with that same object.
        /// </summary>
        internal void pipe_ProgressEvent(object sender, Pipe.PipeProgressEventArgs e)
        {
            ProgressObject.Total = e.TotalProgress;
            ProgressObject.Current = e.CurrentProgress;

            if (DataTransferProgressEvent != null)
            {
                DataTransferProgressEvent(sender, new DataTransferProgressEventArgs(ProgressObject));
            }
        }

        /// <summary>
        /// Controls the get progress.
        /// </summary>
        /// <returns></returns>
        public DataTransferProgress GetProgress()
        {
            return ProgressObject;
        }

        /// <summary>
        /// Gets the duration.
        /// </summary>
        /// <returns></returns>
        public TimeSpan GetDuration()
        {
            // A finished run returns its fixed duration, a running one returns the time elapsed so
            // far, and one never started returns TimeSpan.MinValue.
            return processDuration ?? (startTime != null ? DateTime.Now.Subtract((DateTime)startTime) : TimeSpan.MinValue);   // If we didnt manage to create the pipe, return min
        }

        /// <summary>
        /// Gets the result.
        /// </summary>
        /// <returns></returns>
        public BaseResult GetResult()
        {
            // Make sure the thread is still running ok, otherwise set a default exception..
            if (!thread.IsAlive && processResult == BaseResult.InProgress)
            {
                // A thread that ended while the result still reads InProgress is reported as
                // Failed with a generic exception, and this result is kept for later calls.
                processResult = BaseResult.Failed;
                processException = new Exception("ALTERR_DTPROVIDER_002");
                return processResult;
            }
            return processResult;
        }

        /// <summary>
        /// Gets the file sizes.
        /// </summary>
        /// <param name="sizeChangesPlain">The size changes plain.</param>
        /// <param name="sizeChangesTreated">The size changes treated.</param>
        /// <param name="sizeDeltaFilePlain">The size delta file plain.</param>
        /// <param name="sizeDeltaFileTreated">The size delta file treated.</param>
        /// <param name="sizeFullPlain">The size full plain.</param>
        /// <param name="sizeFullTreated">The size full treated.</param>
        /// <param name="serverSide">if set to <c>true</c> [server side].</param>
        /// <param name="offsite">if set to <c>true</c> [offsite].</param>
        public void GetFileSizes(out long sizeChangesPlain, out long sizeChangesTreated, out long sizeDeltaFilePlain, out long sizeDeltaFileTreated, out long sizeFullPlain, out long sizeFullTreated, bool serverSide = false, bool offsite = false)
        {
            

            // serverSide is checked first and reads the same Offsite sizes as the offsite branch,
            // so either flag gives the same values.
            if (serverSide)
            {
                // With ReverseDelta the change size is the dumped changes; otherwise the whole
                // latest size counts as changed.
                sizeChangesPlain = (ProcessDescriptor.Options.ReverseDelta) ? ProcessDescriptor.FileSizes.Offsite.DumpChangesPlaintext : ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedPlaintext;
                sizeChangesTreated = (ProcessDescriptor.Options.ReverseDelta) ? ProcessDescriptor.FileSizes.Offsite.DumpChangesTreated : ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedTreated;
                sizeDeltaFilePlain = ProcessDescriptor.FileSizes.Offsite.DeltaFileSizePlaintext;
                sizeDeltaFileTreated = ProcessDescriptor.FileSizes.Offsite.DeltaFileSizeTreated;
                sizeFullPlain = ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedPlaintext;
                sizeFullTreated = ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedTreated;
                return;
            }
            if (offsite)
            {
                sizeChangesPlain = (ProcessDescriptor.Options.ReverseDelta) ? ProcessDescriptor.FileSizes.Offsite.DumpChangesPlaintext : ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedPlaintext;
                sizeChangesTreated = (ProcessDescriptor.Options.ReverseDelta) ? ProcessDescriptor.FileSizes.Offsite.DumpChangesTreated : ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedTreated;
                sizeDeltaFilePlain = ProcessDescriptor.FileSizes.Offsite.DeltaFileSizePlaintext;
                sizeDeltaFileTreated = ProcessDescriptor.FileSizes.Offsite.DeltaFileSizeTreated;
                sizeFullPlain = ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedPlaintext;
                sizeFullTreated = ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedTreated;
                return;
            }

            // Local
            sizeChangesPlain = (ProcessDescriptor.Options.ReverseDelta) ? ProcessDescriptor.FileSizes.Source.ScanCbtChangesPlaintext : ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedPlaintext;
            // For local runs, ReverseDelta picks the CBT scan change sizes from the source;
            // otherwise the full primary latest size is reported as the change.
            sizeChangesTreated = (ProcessDescriptor.Options.ReverseDelta) ? ProcessDescriptor.FileSizes.Source.ScanCbtChangesTreated : ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedTreated;
            sizeDeltaFilePlain = ProcessDescriptor.FileSizes.Primary.DeltaFileSizePlaintext;
            sizeDeltaFileTreated = ProcessDescriptor.FileSizes.Primary.DeltaFileSizeTreated;
            sizeFullPlain = ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedPlaintext;
            sizeFullTreated = ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedTreated;
        }

        /// <summary>
        /// Gets the change sizes.
        /// </summary>
        /// <param name="offsite">if set to <c>true</c> [offsite].</param>
        /// <param name="plainText">The plain text.</param>
        /// <param name="treated">The treated.</param>
        public void GetChangeSizes(bool offsite, out long plainText, out long treated)
        {
            // Offsite overrides
            if (offsite)
            {
                // Offsite takes precedence and returns the dumped change sizes. Unlike
                // GetFileSizes, no ReverseDelta check is made here.
                plainText = ProcessDescriptor.FileSizes.Offsite.DumpChangesPlaintext;
                treated = ProcessDescriptor.FileSizes.Offsite.DumpChangesTreated;
                return;
            }
            // Local
            plainText = ProcessDescriptor.FileSizes.Source.ScanCbtChangesPlaintext;
            treated = ProcessDescriptor.FileSizes.Source.ScanCbtChangesTreated;
        }

        /// <summary>
        /// Gets the exception.
        /// </summary>
        /// <returns></returns>
        public Exception GetException()
        {
            // Logs only when an exception exists. The same stored instance is returned on each
            // call, or null while none is set.
            if (processException != null)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "DT - Returning non-null Exception!");
            }
            return processException;
        }

        /// <summary>
        /// Controls the abort.
        /// </summary>
        public void ControlAbort()
        {
            Log(MethodInfo.GetCurrentMethod().Name, "DT - ControlAbort signal");
            // Only sets the shared abort flag; the worker thread is not stopped here. DoWork
            // records Aborted only if an OperationCanceledException reaches it.
            ProcessDescriptor.Control.Abort = true;
        }

        /// <summary>
        /// Controls the client abandon operation.
        /// </summary>
        public void ControlClientAbandonOperation()
        {
            Log(MethodInfo.GetCurrentMethod().Name, "DT - ControlAbort due to client error signal");
            // Set before the abort flag, so DoWork's finally block already sees it and skips the
            // error push to the client.
            clientAbandonOperation = true;
            ProcessDescriptor.Control.Abort = true;
        }

        /// <summary>
        /// Controls the pause resume.
        /// </summary>
        /// <param name="pause">if set to <c>true</c> [pause].</param>
        public void ControlPauseResume(bool pause)
        {
            // Writes the flag straight into the shared control state; nothing here waits for the
            // pause or resume to take effect.
            ProcessDescriptor.Control.Pause = pause;
        }

        /// <summary>
        /// Controls the throttle.
        /// </summary>
        /// <param name="bytesPerSecond">The bytes per second.</param>
        public void ControlThrottle(int bytesPerSecond)
        {
            // The value is stored as given, with no range check, so zero or negative values pass
            // through unchanged.
            ProcessDescriptor.Details.Throttle = bytesPerSecond;
        }

        /// <summary>
        /// Returns true when the two buffers are identical, or when exactly one byte differs and
        /// that byte differs in a single bit. Null inputs and unequal lengths throw; in
        /// ProcessDtCbtMismatch its catch then ends the loop over offsets.
        /// </summary>
        private bool CbtCheckForOneBitDifferenceInOffset(byte[] latestOffsetBytes, byte[] previousOffsetBytes)
        {
            var methodName = MethodInfo.GetCurrentMethod().Name;

            if (latestOffsetBytes == null)
            {
                throw new ArgumentNullException(nameof(latestOffsetBytes));
            }
            if (previousOffsetBytes == null)
            {
                throw new ArgumentNullException(nameof(previousOffsetBytes));
            }
            if (latestOffsetBytes.Length != previousOffsetBytes.Length)
            {
                throw new Exception("Byte offset arrays are not equal, cannot compare. Latest:" + latestOffsetBytes.Length + ", Previous: " + previousOffsetBytes.Length);
            }

            var totalOneBitDiffs = 0;
            var totalDifferences = 0;
            var streamsAreIdentical = true;

            for (var i = 0; i < latestOffsetBytes.Length; i++)
            {
                // XOR leaves set bits only where the two bytes differ; for example, 0x0F and 0x0B
                // give 0x04.
                var diff = latestOffsetBytes[i] ^ previousOffsetBytes[i];

                if (diff != 0)
                {
                    totalDifferences++;
                    streamsAreIdentical = false;
                    // A single-bit difference is a power of two. 0x04 counts as one bit, while
                    // 0x0F against 0x0C gives 0x03 and counts only as a difference.
                    if (diff == 0x01 ||
                        diff == 0x02 ||
                        diff == 0x04 ||
                        diff == 0x08 ||
                        diff == 0x10 ||
                        diff == 0x20 ||
                        diff == 0x40 ||
                        diff == 0x80)
                    {
                        totalOneBitDiffs++;
                    }
                }
            }

            Log(methodName, "totalOneBitDiffs: " + totalOneBitDiffs);
            Log(methodName, "totalDifferences: " + totalDifferences);
            Log(methodName, "streamsAreIdentical: " + streamsAreIdentical);


            // It was observed during testing that in some cases, there was EXACTLY ONE one bit difference between bytes.
            // To fix this exact issue, if we find there is only one 1-bit difference in the content, we will replace this file.
            // In addition to this, if the layers return IDENTICAL streams to the driver, we will also replace the layer.
            // this will serve both purposes of replacing the file on mismatch occurences.
            if ((totalOneBitDiffs == 1 && totalDifferences == 1) || streamsAreIdentical)
            {
                Log(methodName, "There is ONE 1-bit difference in streams OR streams are IDENTICAL - returning true");
                return true;
            }

            // Reached in every other case. Two bytes each differing by one bit give
            // totalDifferences of 2, and one byte differing by 0x03 gives no one-bit count; both
            // return false.
            Log(methodName, "Returning false");
            return false;
        }
    }
}
