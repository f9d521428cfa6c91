/*
 * Holds the per-session state of a secondary backup and wraps an IStoreBackupSession. It adds
 * per-file statistics, a worker-managed incomplete-blocks database, per-thread lookup timings and
 * two audit checkers. AddSourcefile must register a file before any of its blocks reach
 * LookupBlock, SaveBlockPayload or the heal methods, because those index StatsAllFiles by
 * SourceFileId. LookupBlock first asks the incomplete database whether a checksum was already
 * seen, and only otherwise asks the store session; either way it records the outcome in the file's
 * statistics. Setting the DataComplete stage compares the requested and received audit checkers
 * before the stage is forwarded. Dispose stops the database manager exactly once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Contracts.Statistics;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Providers.Common.OptionSupport;

namespace Lannoto.Providers.Deduplication.Stores.Contexts
{
    internal sealed class SessionSecondaryContext : IDisposable
    {
        /// <summary>
        /// Builds an order-independent fingerprint of a set of checksums: the XOR of their first 16
        /// bytes plus a count. Tracking A then B gives the same state as B then A. Tracking the
        /// same checksum twice cancels its bytes out of the hash, but still adds 2 to the count.
        /// </summary>
        internal sealed class AuditChecker : IRenderableAsProperties, IEquatable<AuditChecker>
        {
            private byte[] ChecksumsHash = new byte[16];

            public long ChecksumsCount { get; private set; }

            /// <summary>
            /// Reads exactly indexes 0 to 15 of the checksum, so any array shorter than 16 bytes
            /// throws IndexOutOfRangeException; any extra bytes are ignored.
            /// </summary>
            private void Combine(byte[] checksum)
            {
                for (var i = 0; i < 16; ++i)
                {
                    ChecksumsHash[i] ^= checksum[i];
                }
            }

            /// <summary>
            /// The XOR and the increment are not atomic, so callers sharing one checker must
            /// serialize their calls.
            /// </summary>
            internal void TrackNotThreadSafe(byte[] checksum)
            {
                Combine(checksum);
                ++ChecksumsCount;
            }

            /// <summary>
            /// Equal when it is the same instance, or when both the count and the 16 hash bytes
            /// match by content; null gives false.
            /// </summary>
            public bool Equals(AuditChecker other)
            {
                return this == other || (other != null
                                         && ChecksumsCount == other.ChecksumsCount
                                         && ByteArray.EqualityComparer.Equals(ChecksumsHash, other.ChecksumsHash));
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as AuditChecker);
            }

            /// <summary>
            /// Uses the same count and the same content-based byte comparer as Equals, so equal
            /// checkers give equal hash codes.
            /// </summary>
            public override int GetHashCode()
            {
                var hashCode = new HashCode();
                hashCode.Add(ChecksumsCount);
                hashCode.Add(ChecksumsHash, ByteArray.EqualityComparer);
                return hashCode.ToHashCode();
            }

            /// <summary>
            /// Exposes both values as properties, which PerformAuditCheck passes to the tracer when
            /// the check fails.
            /// </summary>
            public void RenderTo(IDictionary<string, object> props)
            {
                props[nameof(ChecksumsCount)] = ChecksumsCount;
                props[nameof(ChecksumsHash)] = ChecksumsHash;
            }
        }

        private readonly IStoreBackupSession storeBackupSession;
        private ulong totalPayloadBytesRequired;

        private readonly BackupLocationType locationType;

        public readonly string IncompleteBlocksDbPath;

        public readonly DateTime? PrevVersionTimestamp;

        /// <summary>
        /// Holds the files still awaiting pickup; GetAndRemoveSourceFile drains it, while
        /// permanentSourceFiles keeps every file for later lookups by Id.
        /// </summary>
        private readonly Dictionary<int, SourceFile> sourceFilesDict;
        private readonly List<SourceFile> permanentSourceFiles;

        /// <summary>
        /// Runs every incomplete-database operation through the manager, either synchronously
        /// (InvokeAndWait) or queued (InvokeLater); OpenDbManager starts it.
        /// </summary>
        private readonly DbManager<IncompleteBlocksDatabase> incompleteDbManager =
            new DbManager<IncompleteBlocksDatabase>();

        /// <summary>
        /// Keyed by source file Id and filled only by AddSourcefile. Readers index it directly, so
        /// an unregistered Id throws KeyNotFoundException.
        /// </summary>
        public readonly IDictionary<int, BackupStatistics> StatsAllFiles = new Dictionary<int, BackupStatistics>();

        public ulong MappingNonBlankBlockCount;
        public bool AbortCalled;

        public ulong TotalPayloadBytesRequired
        {
            get => totalPayloadBytesRequired;
            set => totalPayloadBytesRequired = value;
        }

        public long TotalIncompleteChecksums;

        public long TotalSanityCheckBlocks;

        public string MappingVersionUtc { get; set; }
        public string MappingVersionLocal { get; set; }
        public string MappingTimeZone { get; set; }
        public int MappingSourceFilesLength { get; set; }

        public AuditChecker RequestedAuditChecks = new AuditChecker();
        public AuditChecker ReceivedAuditChecks = new AuditChecker();

        public readonly IBackupOptions BackupOptions;

        public readonly IBackupControllerOptions BackupControllerOptions;

        public readonly ITubeControllerOptions TubeControllerOptions;

        public Telemetry Telemetry { get; private set; }

        public List<TimeKeyPerformanceIndicator> TimeKeyPerformanceIndicators =
            new List<TimeKeyPerformanceIndicator>();

        /// <summary>
        /// Each thread sees its own copy; it stays null until that thread calls AddTimingObject,
        /// and LookupBlock dereferences it without a check.
        /// </summary>
        [ThreadStatic] private static QuickTimings timingCurrentThread;

        private readonly object syncObj = new object();

        /// <summary>
        /// Keyed by managed thread id, so a second AddTimingObject call on the same thread throws
        /// ArgumentException from Dictionary.Add.
        /// </summary>
        private Dictionary<long, QuickTimings> tempTimings = new Dictionary<long, QuickTimings>();
        private int disposed;

        /// <summary>
        /// Setup of the store session is the last step, so every field is assigned before the
        /// session starts.
        /// </summary>
        internal SessionSecondaryContext(
            IStoreBackupSession storeBackupSession,
            string incompleteBlocksDatabasePath,
            DateTime? prevVersionTimestamp,
            IBackupOptions backupOptions,
            IBackupControllerOptions backupControllerOptions,
            ITubeControllerOptions tubeControllerOptions,
            Telemetry telemetry,
            BackupLocationType locationType)
        {
            this.storeBackupSession = storeBackupSession;
            IncompleteBlocksDbPath = incompleteBlocksDatabasePath;
            PrevVersionTimestamp = prevVersionTimestamp;
            BackupOptions = backupOptions;
            BackupControllerOptions = backupControllerOptions;
            TubeControllerOptions = tubeControllerOptions;
            Telemetry = telemetry;
            this.locationType = locationType;

            sourceFilesDict = new Dictionary<int, SourceFile>();
            permanentSourceFiles = new List<SourceFile>();

            this.storeBackupSession.SetupBackupSession();
        }

        /// <summary>
        /// Registers the timer in the shared map under a lock so LogTimings can aggregate it, then
        /// binds it to the calling thread for LookupBlock.
        /// </summary>
        public QuickTimings AddTimingObject()
        {
            var timingObj = new QuickTimings { ThreadID = Thread.CurrentThread.ManagedThreadId };

            lock (tempTimings)
            {
                tempTimings.Add(timingObj.ThreadID, timingObj);
            }

            timingCurrentThread = timingObj;

            return timingObj;
        }

        public IMappingDatabase GetPreviousMappingFile()
        {
            return storeBackupSession.GetPreviousMappingFile();
        }

        /// <summary>
        /// Hours are not wrapped at 24: one day, 2 h, 3 min, 4 s and 5 ms gives TotalHours 26 and
        /// the string "26:03:04.005".
        /// </summary>
        public string ConvertTimeSpan(TimeSpan ts)
        {
            return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds:000}";
        }

        /// <summary>
        /// Sums each timer category across all registered threads, then prints one block per
        /// thread; any exception is traced and not rethrown.
        /// </summary>
        public void LogTimings()
        {
            using (Tracer.Region("Lookup timing", this))
            {
                try
                {
                    var tsTotalLookupTime =
                        TimeSpan.FromTicks(tempTimings.Sum(x => x.Value.LookupTime
                            .totalElapsed.Ticks));
                    var totalLookups = tempTimings.Sum(x => x.Value.LookupTime.Counter);

                    var tsTotalIncompleteDbTime =
                        TimeSpan.FromTicks(tempTimings.Sum(x => x.Value.IncompleteTime
                            .totalElapsed.Ticks));
                    var totalInclompleteDbInsert = tempTimings.Sum(x => x.Value.IncompleteTime.Counter);

                    var tsTotalLifeTimeDbTime = TimeSpan.FromTicks(tempTimings.Sum(x => x.Value.LifeTimeTime
                        .totalElapsed.Ticks));
                    var totalLifeTimeHits = tempTimings.Sum(x => x.Value.LifeTimeTime.Counter);

                    var tsTotalDedupLookUpTime = TimeSpan.FromTicks(tempTimings.Sum(x => x.Value.DedupTime
                        .totalElapsed.Ticks));
                    var totalDedupLookups = tempTimings.Sum(x => x.Value.DedupTime.Counter);

                    Tracer.Info($"Total Looked Blocks {totalLookups}", this);
                    Tracer.Info("Total Lookup  Time " + ConvertTimeSpan(tsTotalLookupTime), this);
                    Tracer.Info("Total Incomplete Blocks " + totalInclompleteDbInsert, this);
                    Tracer.Info("Total Incomplete DB Time " + ConvertTimeSpan(tsTotalIncompleteDbTime), this);
                    Tracer.Info("Total LifeTime Blocks " + totalLifeTimeHits, this);
                    Tracer.Info("Total LifeTime DB Time " + ConvertTimeSpan(tsTotalLifeTimeDbTime), this);
                    Tracer.Info("Total Dedup Service Blocks " + totalDedupLookups, this);
                    Tracer.Info("Total Dedup Service Time " + ConvertTimeSpan(tsTotalDedupLookUpTime), this);
                    Tracer.Info("", this);
                    Tracer.Info("", this);

                    foreach (var qt in tempTimings)
                    {
                        Tracer.Info("Summary timings for Thread: " + qt.Key, this);
                        Tracer.Info($"T{qt.Key}  Looked Blocks" + qt.Value.LookupTime.Counter, this);
                        Tracer.Info($"T{qt.Key}  Lookup  Time " + ConvertTimeSpan(qt.Value.LookupTime.totalElapsed),
                            this);
                        Tracer.Info($"T{qt.Key}  Incomplete Blocks " + qt.Value.IncompleteTime.Counter, this);
                        Tracer.Info($"T{qt.Key}  Incomplete DB Time " +
                                    ConvertTimeSpan(qt.Value.IncompleteTime.totalElapsed), this);
                        Tracer.Info($"T{qt.Key}  LifeTime Blocks " + qt.Value.LifeTimeTime.Counter, this);
                        Tracer.Info($"T{qt.Key}  LifeTime DB Time " +
                                    ConvertTimeSpan(qt.Value.LifeTimeTime.totalElapsed), this);
                        Tracer.Info($"T{qt.Key}  Dedup Service Blocks " + qt.Value.DedupTime.Counter, this);
                        Tracer.Info($"T{qt.Key}  Dedup Service Time " + ConvertTimeSpan(qt.Value.DedupTime.totalElapsed),
                            this);
                        Tracer.Info("", this);
                    }
                }
                catch (Exception e)
                {
                    Tracer.Error("Failed to LogTimings", e, this);
                }
            }
        }

        internal void LookupBlock(BlockInfo block)
        {
            // Block length is tracked before the blank check, so blank blocks count toward the
            // file's size statistics but never reach a lookup.
            StatsAllFiles[block.SourceFileId].TrackBlockLength(block);

            if (block.IsBlank)
            {
                return;
            }

            // LookupTime spans the whole lookup, while IncompleteTime covers only the
            // incomplete-database query; both branches stop IncompleteTime before doing further
            // work.
            timingCurrentThread.LookupTime.Start();
            var splitCheckSum = LannotoConverter.SplitChecksum(block.SharedBlock.PlaintextChecksum);

            timingCurrentThread.IncompleteTime.Start();

            // A checksum already in the incomplete database means the block repeats one seen
            // earlier in this session. It is marked NewBlock with Ignore, counted as an in-memory
            // duplicate, and the store session is never consulted for it.
            if (incompleteDbManager.InvokeAndWait(
                    db => db.ChecksumExists(splitCheckSum.Item1, splitCheckSum.Item2),
                    new Deadline(block.ProcessingDeadline.Value)))
            {
                timingCurrentThread.IncompleteTime.Stop();
                block.SharedBlock.DedupLookupState = Lannoto.Common.DataTransfer.Core.BlockShared.LookupState.NewBlock;
                block.SharedBlock.ActiveState = Lannoto.Common.DataTransfer.Core.BlockShared.ActionStatus.Ignore;
                StatsAllFiles[block.SourceFileId].IncrementDuplicateBlocksInMemory();
            }
            else
            {
                timingCurrentThread.IncompleteTime.Stop();
                storeBackupSession.LookupBlock(block);

                // Only these three lookup states update the statistics; any other state leaves the
                // counters unchanged.
                switch (block.SharedBlock.DedupLookupState)
                {
                    case Lannoto.Common.DataTransfer.Core.BlockShared.LookupState.DeduplicatedInDedupService:
                        StatsAllFiles[block.SourceFileId].IncrementDuplicateBlocksInDedupService();
                        break;
                    case Lannoto.Common.DataTransfer.Core.BlockShared.LookupState.DeduplicatedInPrevious:
                        StatsAllFiles[block.SourceFileId].IncrementDuplicateBlocksInPreviousMapping();
                        break;
                    case Lannoto.Common.DataTransfer.Core.BlockShared.LookupState.NewBlock:
                        StatsAllFiles[block.SourceFileId].IncrementFirstEncounteredBlocks();
                        break;
                }
            }

            timingCurrentThread.LookupTime.Stop();
        }

        internal void ConsolidateBlock(BlockInfo block)
        {
            storeBackupSession.ConsolidateBlock(block);
        }

        public void ProcessBlockAgainstBlacklist(BlockInfo blockInfo)
        {
            storeBackupSession.ProcessBlockAgainstBlacklist(blockInfo, false);
        }

        public bool HealBlock(BlockInfo blockInfo)
        {
            return storeBackupSession.HealBlock(blockInfo);
        }

        /// <summary>
        /// The payload is written before the piggy-back check, so when the exception is thrown the
        /// main block has already been stored.
        /// </summary>
        internal void InsertBlockInMappingDb(BlockInfo block)
        {
            SaveBlockPayload(block);
            if (block.SharedBlock.PiggyBackedBlockCount_NotThreadSafe != 0)
            {
                Tracer.Error("Offending block", block, this);
                throw new NotSupportedException("Piggy backed blocks were not saved");
            }
        }

        internal void StartFileBackup(SourceFile sourceFile)
        {
            var filePath = sourceFile.Filename;
            var doesPathContainFolder = false;
            // The descriptor carries only the file name and size, with the folder flag false and
            // the remaining fields null.
            var sourceDescriptor = new ExtendedStoreSourceDescriptor(filePath, null, null,
                doesPathContainFolder, null, false, sourceFile.Size);

            storeBackupSession.StartFileBackup(sourceDescriptor, sourceFile.Id);
        }

        internal void EndFileBackup()
        {
            storeBackupSession.EndFileBackup();
        }

        /// <summary>
        /// Method to Add new Source File to Backup and general details.
        /// </summary>
        /// <param name="sourceFileDetails"></param>
        public void AddSourcefile(SourceFile sourceFileDetails)
        {
            // The dictionary insert and the statistics insert share this lock. A duplicate Id
            // throws on the first Add, and the checked cast throws OverflowException for Ids
            // outside the int range; the later unchecked cast sees a value that already passed.
            lock (syncObj)
            {
                sourceFilesDict.Add(checked((int)sourceFileDetails.Id), sourceFileDetails);

                // Statistics take their block-size bounds from the controller options, are flagged
                // as secondary and start timing at once; CloseStatistics later stops them.
                var stats = new BackupStatistics(
                    new BlockSizeParameters { MinBlockSize = BackupControllerOptions.MinBlockSize, MaxBlockSize = BackupControllerOptions.MaxBlockSize },
                    new ExtendedStoreSourceDescriptor(sourceFileDetails.Filename, null, null,
                        false, null, false, sourceFileDetails.Size));
                stats.IsSecondaryBackup = true;
                stats.TrackTotalSize(sourceFileDetails.Size);

                stats.StartOperation();

                StatsAllFiles.Add((int) sourceFileDetails.Id, stats);
            }

            // Uses a separate lock. A linear scan by Id keeps a re-added file from being stored
            // twice, and entries are never removed.
            lock (permanentSourceFiles)
            {
                if (permanentSourceFiles.All(s => s.Id != sourceFileDetails.Id))
                {
                    permanentSourceFiles.Add(sourceFileDetails);
                }
            }
        }

        public SourceFile GetSourceFileDetails(int sourceFileId)
        {
            lock (permanentSourceFiles)
            {
                // First throws InvalidOperationException when no registered file has this Id.
                return permanentSourceFiles.First(details => details.Id == sourceFileId);
            }
        }

        /// <summary>
        /// Hands each file out at most once: the entry is removed on return, and an absent Id
        /// yields null.
        /// </summary>
        public SourceFile GetAndRemoveSourceFile(int sourceId)
        {
            lock (syncObj)
            {
                if (sourceFilesDict.ContainsKey(sourceId))
                {
                    SourceFile result = sourceFilesDict[sourceId];
                    sourceFilesDict.Remove(sourceId);
                    return result;
                }
                return null;
            }
        }

        public void CommitIncompleteBlocksDb(Deadline deadline, bool failIfNoTransaction = true)
        {
            // Commits the transaction that OpenDbManager began on the connection;
            // failIfNoTransaction is passed through to the database.
            incompleteDbManager?.InvokeAndWait(db => { db.CommitTransaction(failIfNoTransaction); }, deadline);
        }

        public void CloseInclompleteBlocksDb()
        {
            // Uses the close timeout instead of the query timeout when stopping the manager.
            var deadline = (Deadline)BackupOptions.DbCloseTimeout;
            incompleteDbManager.Stop(deadline);
        }

        public bool OpenIncompleteDbManager()
        {
            // Returns true only when this call started the manager, so callers know whether they
            // own the close.
            return this.OpenDbManager(incompleteDbManager, this.IncompleteBlocksDbPath, "IncompleteDB");
        }

        public ulong GetFileCheckSumsSize()
        {
            // If the manager was already running it is left open afterwards; only a manager
            // started here is closed again.
            var wasOpen = OpenIncompleteDbManager();
            var deadline = (Deadline)BackupOptions.DbQueryTimeout;

            var fileCheckSumsSize = incompleteDbManager.InvokeAndWait(db => db.GetFileCheckSumsSize(), deadline);
            if (wasOpen)
            {
                CloseInclompleteBlocksDb();
            }

            return fileCheckSumsSize;
        }

        /// <summary>
        /// The piggy-backed list is taken and cleared on the calling thread before queuing, so the
        /// deferred write sees a fixed snapshot and a block's followers are inserted in the same
        /// job as the block.
        /// </summary>
        internal void InsertIntoIncompleteBlocksDb(BlockInfo block)
        {
            // IMPORTANT: IncompleteDb is only inserted with a strict subset of (Block) INFORMATION
            var piggyBackedBlocks = block.SharedBlock.GetPiggyBackedBlocksAndClear_NotThreadSafe();

            incompleteDbManager.InvokeLater(db =>
            {
                db.InsertFileCheckSum(block);

                foreach (var pgbBlock in piggyBackedBlocks)
                {
                    db.InsertFileCheckSum(pgbBlock);
                }
            }, block.ProcessingDeadline);
        }

        internal long SetTotalIncompleteChecksums()
        {
            // Stores the unique checksum count in the public field as well as returning it.
            this.TotalIncompleteChecksums = this.incompleteDbManager.InvokeAndWait(
                db => db.GetUniqueFileChecksumsCount(), (Deadline)this.BackupOptions.DbCloseTimeout);

            return this.TotalIncompleteChecksums;
        }

        public BlockInfo GetSingleBlockSourceForChecksum(BlockWithPayload inputBlock)
        {
            // The manager is started if needed but not stopped here; it stays open for later calls
            // and for Dispose.
            this.OpenIncompleteDbManager();

            var dbCloseTimeout = this.BackupOptions.DbCloseTimeout;

            var listOfBlocks = incompleteDbManager.InvokeAndWait(
                db => db.ReadBlocksForChecksum(inputBlock.PlaintextChecksum), (Deadline)dbCloseTimeout);

            // All incomplete-database rows that share the input checksum go to the store session,
            // which picks the block to onboard with the payload.
            return this.storeBackupSession.OnboardBlockWithPayload(inputBlock, listOfBlocks);
        }

        public void SaveBlockPayload(BlockInfo block)
        {
            // Statistics count a treated block only when the session reports it as Written; any
            // other result is not tracked.
            var result = this.storeBackupSession.WriteBlock(block);
            if (result == WriteBlockResult.Written)
            {
                StatsAllFiles[block.SourceFileId].TrackTreatedBlock(block);
            }
        }

        public void SaveCheckpoint(BlockInfo block)
        {
            var onboardingWatch = new Stopwatch();
            onboardingWatch.Start();
            // Only the store session's checkpoint handling is timed. The duration goes to the
            // first statistics entry, so calling this before any AddSourcefile throws
            // InvalidOperationException.
            this.storeBackupSession.HandleCheckpoint();
            onboardingWatch.Stop();

            StatsAllFiles.First().Value.TrackCheckpointDuration(onboardingWatch.Elapsed);
        }

        public void HealBlacklistBlock(BlockInfo block)
        {
            // The healed counter grows only when the store session reports the heal as successful.
            if (this.storeBackupSession.HealBlock(block))
            {
                // No need to interlock, only 1 thread does this
                this.StatsAllFiles[block.SourceFileId].IncrementBlocksHealedByThisBackup();
            }
        }

        public void CommitAllTransactions(bool closeConnections = false, bool failIfNoTransaction = true)
        {
            var deadline = BackupOptions.DbCloseTimeout;

            // With failIfNoTransaction false, the commit is skipped for a manager that was never
            // started; with true, it is always tried.
            if (failIfNoTransaction || this.incompleteDbManager.IsStarted)
            {
                this.CommitIncompleteBlocksDb((Deadline)deadline, failIfNoTransaction);
            }

            //If BackupFailed, we request connections to close, we don't catch any exceptions and hand it off to factory (it will report it)
            if(closeConnections)
            {
                this.CloseAllOpenDBs();
            }
        }

        public void CloseAllOpenDBs()
        {
            this.CloseInclompleteBlocksDb();
        }

        public void Dispose()
        {
            // The atomic swap lets exactly one caller run the disposal body, even under concurrent
            // calls.
            if(Interlocked.Exchange(ref this.disposed, 1) == 0)
            {
                Tracer.Info("Disposing", this);
                if (this.AbortCalled)
                {
                    // After an abort, pending work is committed leniently, without failing on a
                    // missing transaction and without closing connections; the stop below closes
                    // them.
                    this.CommitAllTransactions(closeConnections: false, failIfNoTransaction: false);
                }
                var deadline = (Deadline)BackupOptions.DbCloseTimeout;
                // Stop errors are traced and swallowed, so Dispose does not throw from the manager
                // shutdown.
                this.SafeStopDbManager(this.incompleteDbManager, deadline);
                Tracer.Info("Disposed", this);
            }
            else
            {
                Tracer.Info("Alread Disposed", this);
            }

        }

        private void SafeStopDbManager<T>(DbManager<T> manager, Deadline deadline)
            where T : Database
        {
            try
            {
                manager?.Stop(deadline);
            }
            catch (Exception e)
            {
                Tracer.Error("Failed to stop current manager", e, this);
            }
        }

        private void FetchOrCreateDb<T>(string dbPath)
            where T : Database
        {
            // The database is created only when the file is missing. T must have a public
            // constructor taking the path and a logger, because Activator calls it reflectively.
            if (!File.Exists(dbPath))
            {
                var type = typeof(T);
                using (var db = (Database)Activator.CreateInstance(type, dbPath, Lannoto.Contracts.Interfaces.Logging.BlankLogProvider.Instance))
                {
                    // The instance is opened with OpenOrCreate and disposed at once, only to make
                    // the file exist, because the manager's per-connection setup opens it with
                    // FileMode.Open.
                    db.Open(FileMode.OpenOrCreate);
                }
            }
        }

        /// <summary>
        /// Does nothing and returns false when the manager is already running. Otherwise it makes
        /// sure the file exists, using the given delegate or the default creator, then starts the
        /// manager.
        /// </summary>
        private bool OpenDbManager<T>(
            DbManager<T> manager,
            string dbPath,
            string name,
            Action fetchOrCreate = null)
            where T : Database
        {
            if (!manager.IsStarted)
            {
                if (fetchOrCreate == null)
                {
                    this.FetchOrCreateDb<T>(dbPath);
                }
                else
                {
                    fetchOrCreate();
                }

                manager.Start(
                    name,
                    dbPath,
                    ConcurrencyConfig.Default.BufferDegreeOfParallelism,
                    Lannoto.Contracts.Interfaces.Logging.BlankLogProvider.Instance,
                    db =>
                    {
                        // Every connection the manager opens begins a transaction right away,
                        // which CommitIncompleteBlocksDb later commits.
                        db.Open(FileMode.Open);
                        db.BeginTransaction();
                    },
                    (Deadline)BackupOptions.DbQueryTimeout);

                return true;
            }

            return false;
        }

        public IBackupStatisticsReport CloseStatistics()
        {
            // Takes a snapshot of the statistics, stops each operation timer, then builds the
            // report from that snapshot, the telemetry and the time indicators.
            var stats = StatsAllFiles.Values.ToArray();

            foreach (var stat in stats)
            {
                stat.StopOperation();
            }

            return new SecondaryBackupStatisticsReport(stats, Telemetry, TimeKeyPerformanceIndicators);
        }

        private void PerformAuditCheck()
        {
            // Passes only when both checkers hold the same checksum count and the same XOR
            // fingerprint; otherwise both are traced and InvalidOperationException is thrown.
            if (this.ReceivedAuditChecks.Equals(this.RequestedAuditChecks))
            {
                Tracer.Debug("Audit check passed", this);
            }
            else
            {
                Tracer.Error("Audit check failed",
                             new Dictionary<string, object> { [nameof(RequestedAuditChecks)] = this.RequestedAuditChecks, [nameof(ReceivedAuditChecks)] = this.ReceivedAuditChecks },
                             this);
                throw new InvalidOperationException("Audit check failed");
            }
        }

        internal void SetStage(BackupStages stage)
        {
            Tracer.Debug($"Setting stage {stage}", this);
            // The audit runs before the stage is forwarded, so a failed audit throws and the store
            // session never receives DataComplete.
            if (stage == BackupStages.DataComplete)
            {
                this.PerformAuditCheck();
            }
            this.storeBackupSession.SetStage(stage);
        }

        internal void SecondaryTransferredMappingBlock()
        {
            // Forwards the notification to the store session with no local state change.
            this.storeBackupSession.SecondaryTransferredMappingBlock();
        }
    }
}
