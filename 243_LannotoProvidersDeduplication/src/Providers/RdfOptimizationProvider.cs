/*
 * Shrinks the raw data files (RDFs) of a deduplication realm. It moves blocks stored near the end
 * of each file into free space nearer the start, then truncates the freed tail. The constructor
 * starts the dedup service, takes exclusive locks on the repair lock file, the tracking file and
 * each free space and lifetime database listed in it, and opens two temporary SQLite databases.
 * PerformOptimizationPass ranks files with ChooseRdf. For each file, OptimizeDryRun simulates the
 * moves on a copy of its free space database and writes an ordered instruction list, which
 * ExecuteInstructionList replays against the real files. Old-to-new block offsets are kept in a
 * mapping table so ProcessLifetimes can repoint the lifetime databases. Temporary files in
 * tempFolder are reused from step to step, so calls must not overlap, and Dispose releases the
 * locks and connections.
 */
using Lannoto.Contracts.Data.DataStructures;
using static Lannoto.Providers.Deduplication.Stores.RecordBased.Record;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Config;
namespace Lannoto.Providers.Deduplication.Providers
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SQLite;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using Base;
	using Base.Drives;
	using Base.Errors;
	using Base.IO;
	using Base.Streams;
	using Base.Utilities;
	using Stores.Databases;
	using Stores.Contexts;
	using Utils;

	/// <summary>
	/// Holds its locks and temporary database connections from construction until Dispose. A
	/// constructor that fails after its try block begins disposes itself before throwing, so no
	/// half-locked instance reaches the caller.
	/// </summary>
	public class RdfOptimizationProvider : IRdfOptimizationProvider, IDisposable
	{
		/// <summary>
		/// Opcodes are stored in the opcode column of the instructions table and replayed by
		/// ExecuteInstructionList. PopulateInstructionList sets their order through the ids it
		/// assigns, and OptimizeDryRun writes a lone TruncateRdf for an empty file.
		/// </summary>
		private enum InstructionOpcode
		{
			MarkUsed = 1,
			MarkFree = 2,
			Copy = 3,
			UploadFsdb = 4,
			ProcessLifetimes = 5,
			BeginTransaction = 6,
			CommitTransaction = 7,
			TruncateRdf = 8,
			IncrementOptimizationCount = 9,
			ProcessMappings = 10,
		}

		//Timeout in ms to acquire a lock on a file
		private const int lockTimeout = 60000;
		//A flag to determine if leaked free space areas should be reclaimed instead of moving the threshold past them.
		private readonly bool freeLeakedBlocks;
		//The row in the 'other' table of the free space db in which to store a count of the number of times the db has been optimized.
		private const string FreeSpaceOptimizationCountField = "optimization_count";

		//The DB repository provider to use RDF file structures from.
		private readonly RepositoryProvider repo;

		//A provider to log log messages.
		private readonly ILogProvider logger;
		//A locker to lock the repair lock file
		private FileLocker repairLock;
		//A locker to lock the master tracking file
		private Stores.Databases.TrackingFile.Locker trackingFile;
		//A list of openned or locked files.
		private List<FileLocker> locks;
		//A flag to indicate if this object has been disposed.
		private bool disposed = false;
		//An open connection to the optimization database
		private SQLiteConnection optimizationDb;
		//An open connection to the blockMapping database
		private SQLiteConnection blockMappingDb;
		//The path to the temp folder in which to place temporary files
		private readonly string tempFolder;
		//The dedup service from the engine object
		private IDedupService dedupService;
		// contains data verification operations (blacklist data)
		private readonly IDataVerificationProvider dataVerificationProvider = null;

		// Object to provide control events
		private readonly IControlEvents controlEvents = null;

		//An event to report issues or progress
		public event EventHandler<RdfOptimizationEventArgs> ProgressEvent;

		/// <summary>
		/// Minimum gap between the PROGRESS trace lines that Progress writes, compared against the
		/// elapsed ticks of the stopwatch held in st. The progress event itself is raised on every
		/// call.
		/// </summary>
		private static readonly long ProgressLogFilePeriod = TimeSpan.FromMinutes(1).Ticks;
		//we report progress on particular optimization in 10s intervals
		private long ProgressPeriod = TimeSpan.FromSeconds(10).Ticks;

		//A flag to determine if a list of instructions should be logged as they are processed.
		private readonly bool logInstructionList = false;

		/// <summary>
		/// Work list built by ChooseRdf and shrunk by PerformOptimizationPass. The dry-run helpers
		/// read rdfIds.Count in their progress reports, so it must be assigned before
		/// OptimizeDryRun runs.
		/// </summary>
		private List<int> rdfIds;
		/// <summary>
		/// Id of the RDF being optimized; it is passed to progress reports as currentRDF.
		/// </summary>
		private int rdfId;

		/// <summary>
		/// Throttle state for Progress: the stopwatch timestamp of the last PROGRESS trace line,
		/// zero until the first one. st is created lazily on the first Progress call.
		/// </summary>
		private long prevLogTime;
		private Stopwatch st;

		/// <summary>
		/// Only config, dedupService, verProvider and controlEvents are checked for null; a null
		/// logger is replaced by a BlankLogProvider. Opening the repository and selecting the realm
		/// happen before the try block, so their failures surface directly. Failures inside the try
		/// block dispose this instance, releasing any locks already taken, and are reported as
		/// ALTERR_RDFOPT_005.
		/// </summary>
		public RdfOptimizationProvider(IDedupService dedupService
			, IConfigurationProvider config
			, string tempFolder
			, IDataVerificationProvider verProvider
			, IControlEvents controlEvents
			, ILogProvider logger
			, BackupLocation backupLocation
			, Guid realmId
			, string rootFolderName
		)
		{
			if (config == null)
				throw new ArgumentNullException("config");
			if (dedupService == null)
				throw new ArgumentNullException("dedupService");
			if (verProvider == null)
				throw new ArgumentNullException("verProvider");
			if (controlEvents == null)
				throw new ArgumentNullException("controlEvents");

			this.logger = logger ?? new BlankLogProvider();
			// Overwrites the parameter so that the RepositoryProvider and every later use of
			// logger in this constructor receive the non-null instance.
			logger = this.logger;
			freeLeakedBlocks = config.ReclaimLeakedAreas;
			logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("freeleakedBlocks: {0}", freeLeakedBlocks));

			this.dedupService = dedupService;

			repo = new RepositoryProvider(backupLocation, config, tempFolder, logger, rootFolderName);

			// Both calls use FileMode.Open, so the repository and the realm must already exist.
			repo.Open(FileMode.Open);
			repo.SelectRealm(realmId, FileMode.Open);

			LogFileList();

			this.controlEvents = controlEvents;
			this.tempFolder = tempFolder;

			dataVerificationProvider = verProvider;

			try
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting dedup service");

				((IDedupServiceBasic)dedupService).Start(repo.SelectedRealmId);

				// The service has to report StartedAndFunctional. Any other state aborts
				// construction, and the catch below then disposes the instance.
				if (((IDedupServiceBasic)dedupService).ServiceState != DedupServiceState.StartedAndFunctional)
					throw new Exception("ALTERR_RDFOPT_004");

				// The list exists before LockEverything adds lockers to it. UnlockEverything
				// disposes whatever it holds, even if locking stopped partway.
				locks = new List<FileLocker>();
				logger.Trace(this, MethodBase.GetCurrentMethod(), "locking all lifetime, freespace dbs and tracking file");
				LockEverything();
				// The lifetime merge receives the locks list, so it runs only after LockEverything
				// has filled it. The temporary databases and the blacklist are prepared after the
				// merge.
				MakeSureLifetimeIsMerged();

				logger.Trace(this, MethodBase.GetCurrentMethod(), "creating rdf optimization db");
				CreateOptimizationDb();
				PrepareBlackListInTempFolder();
			}
			catch (Exception ex)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "an error occurred while instantiating rdf optimization provider", ex);
				// Dispose stops the dedup service, closes any connections already opened and
				// releases all locks taken so far. The original exception is only traced; the
				// caller sees ALTERR_RDFOPT_005.
				Dispose();
				throw new Exception("ALTERR_RDFOPT_005");
			}
		}

		// checks if we should abort and throws an exception if this is the case
		private void CheckAbort()
		{
			// Polled between the longer steps of each phase. The optimization phases rethrow the
			// OperationCanceledException unchanged, while MakeSureLifetimeIsMerged and the
			// constructor wrap it in their ALTERR codes.
			if (controlEvents.CurrentState == ControlEventArgs.State.AbortRequested)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Asked to abort...");
				throw new OperationCanceledException();
			}
		}

		//Chooses one or a set of RDFs that are to be optimized and returns a list of their ids
		// in an order from most to least beneficial to last(most costly operations)
		private List<int> ChooseRdf()
		{
			// Ranks each tracked free space database by how many times it has been optimized and
			// by how much free space lies below its threshold. ProcessMappings runs first, so
			// mapping databases become partial ones before any block is moved. Any failure other
			// than cancellation becomes ALTERR_RDFOPT_001.
			try
			{
				ProcessMappings();
				List<LannotoTuple<int, long, int>> rdfList = new List<LannotoTuple<int, long, int>>(); //a tuple containing the RDF file Id, size of freed space after truncation and the number of times the file has been mapped
				CheckAbort();
				// RDF ids that appear in the realm's blacklist. Their free space databases are
				// skipped below, so those files never enter the work list of this pass.
				List<int> corruptFileIds = dataVerificationProvider.GetBlacklist(this.repo.SelectedRealmPathProvider.RealmBasePath).Select(x => x.RawDataFileId).Distinct().ToList();
				string destFile = Path.Combine(tempFolder, "fsdb.altdb");
				// Each free space database is downloaded in turn into the same temporary
				// fsdb.altdb, overwriting the previous one, under the exclusive lock taken by
				// LockEverything.
				foreach (IdPayload payload in trackingFile.UpdateAndReadAll().Where(x => x.Category == Categories.FreeSpaceDb).Select(x => (IdPayload)x.Payload))
				{
					CheckAbort();
					if (corruptFileIds.Contains(payload.Id))
					{
						logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Skipping free space file {0} as it is marked to contain bad blocks in blacklist.", payload.Id));
						continue;
					}

					string freespaceDbPath = repo.SelectedRealmPathProvider.GetFreeSpaceDbPath(payload.Id);

					logger.Trace(this, MethodBase.GetCurrentMethod(), "File: " + freespaceDbPath);

					// The lookup is an exact string comparison with the paths given to the lockers
					// in LockEverything, so both path helpers must produce identical strings for
					// the same file.
					var locker = locks.FirstOrDefault(x => String.Equals(freespaceDbPath, x.FilePath));
					if (locker == null)
						throw new InvalidOperationException("Could not find associated lock for file: " + freespaceDbPath);
					
					CheckAbort();

					using (var destStream = new AltFileStream(destFile, AltFileStream.OpenMode.Create))
						repo.FetchFreeSpaceDatabaseForRetention(freespaceDbPath, destStream, locker);
					
					CheckAbort();

					using (FreeSpaceDatabase fsdb = new FreeSpaceDatabase(destFile, logger))
					{
						fsdb.Open(FileMode.Open);
						CheckAbort();

						// A missing or non-numeric optimization_count leaves attempts at 0, so a
						// file never optimized gets a count of 1 in its tuple.
						int.TryParse(fsdb[FreeSpaceOptimizationCountField], out int attempts);

						// Estimate of reclaimable space, with capping size C and virtual size S.
						// If S is above C, only free chunks starting below S - C are summed. If S
						// is at most C, the threshold is 0 and every chunk except the first one
						// returned is summed. Example: S 10 GB and C 4 GB give a 6 GB threshold,
						// so a free chunk at 5 GB counts and one at 7 GB does not.
						long threshold = Math.Max(0, fsdb.RawDataFileSize - repo.ConfigurationProvider.RdfOptimisationCappingSize);
						// Tuples are (id, estimate, attempts + 1), and the sort below puts fewer
						// optimizations first, then larger estimates. Example: (3, 500, 1), (5,
						// 900, 1) and (8, 5000, 3) give the order 5, 3, 8.
						rdfList.Add(
							new LannotoTuple<int, long, int>(
								payload.Id,
								threshold == 0 ? fsdb.GetAllFreeSpaceChunks(false).Skip(1).Sum(freeSpaceChunk => freeSpaceChunk.ChunkLength) :
									fsdb.GetAllFreeSpaceChunks(false).Where(freeSpaceChunk => freeSpaceChunk.ChunkOffset < threshold).Sum(freeSpaceChunk => freeSpaceChunk.ChunkLength),
								attempts + 1
							)
						);
					}

				}

				//ordered by the number of optimizations, then from largest expected size reduction to least - excluding the first block as it cannot be moved
				return (from y in rdfList
						orderby y.Item3 ascending, y.Item2 descending
						select y.Item1).ToList();
			}
			catch (OperationCanceledException)
			{
				// Cancellation passes through unchanged so the caller can tell an abort from a
				// failure.
				throw;
			}
			catch (Exception ex)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while computing which rdf to use for optimization", ex);
				throw new Exception("ALTERR_RDFOPT_001");
			}
		}

		//Attempts to lock the tracking file and all lifetime dbs
		private void LockEverything()
		{
			// The repair lock is taken first, with the long dedup timeout, and Dispose releases it
			// last. Any failure here, including a lock timeout, is traced and replaced by
			// ALTERR_RDFOPT_006.
			try
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Locking repair lock file");
				// The repair lock file uses FileLockerPathProviderSimple, while the per-database
				// locks below use the realm's own locker path provider.
				repairLock = new FileLocker(repo.RepoPathProvider.RepairLockFilePath, true, FileLockerPathProviderSimple.Instance, logger);
				repairLock.LockExclusive(repo.ConfigurationProvider.DedupFileLockLongTimeout); //solo lock during optimization
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Locking tracking file");
				trackingFile = repo.LockAndOpenTrackingFile(FileMode.Open, FileAccess.ReadWrite);
				{
					foreach (var rec in trackingFile.UpdateAndReadAll())
					{
						string filePath;
						FileLocker fileLock;
						switch (rec.Category)
						{
							// Free space and lifetime databases are locked the same way; the two
							// cases differ only in their trace text. For any other category,
							// continue skips to the next tracking record.
							case Categories.FreeSpaceDb:
								filePath = rec.GetFilePath(repo.SelectedRealmPathProvider);
								logger.Trace(this, MethodBase.GetCurrentMethod(), "Locking: " + filePath);
								fileLock = repo.CreateFileLocker(filePath, repo.SelectedRealmPathProvider.FileLockerPathProvider);
								break;
							case Categories.LifetimeDb:
								filePath = rec.GetFilePath(repo.SelectedRealmPathProvider);
								logger.Trace(this, MethodBase.GetCurrentMethod(), "Locking: " + filePath);
								fileLock = repo.CreateFileLocker(filePath, repo.SelectedRealmPathProvider.FileLockerPathProvider);
								break;
							default:
								continue;
						}
						// The locker is added to locks before it is locked, so one that times out
						// is still disposed by UnlockEverything. Each lock waits up to
						// lockTimeout.
						locks.Add(fileLock);
						fileLock.LockExclusive(lockTimeout);
					}
				}
			}
			catch (Exception ex)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while locking the realm", ex);
				throw new Exception("ALTERR_RDFOPT_006");
			}
		}

		/// <summary>
		/// Brings the realm's lifetime databases up to date before any block offsets are read from
		/// them, polling for abort through the callback. Every exception, cancellation included, is
		/// traced and reported as ALTERR_RDFOPT_009.
		/// </summary>
		private void MakeSureLifetimeIsMerged()
		{
			try
			{
				RepositoryBackupContextHelper.MakeSureLifetimesAreLatestInRealm(
					trackingFile,
					repo.TempFolder,
					repo,
					null,
					Lannoto.Contracts.Data.Jobs.JobOperationType.RdfOptimization,
					logger,
					locks,
					null, 
					() =>
					{
						CheckAbort();
					}
				);
			}
			catch (Exception ex)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while merging lifetime: ", ex);
				throw new Exception("ALTERR_RDFOPT_009");
			}
		}

		//Attempts to load or create a database used in the optimization process from the repository.
		private void CreateOptimizationDb()
		{
			// Both databases live in tempFolder and stay open until UnlockEverything, each with
			// write-ahead logging switched on. Blocks and instructions go to optimizationDb.
			// Offset mappings go to blockMappingDb, which is also where ProcessLifetimes attaches
			// lifetime copies.
			try
			{
				optimizationDb = new SQLiteConnection(
					new SQLiteConnectionStringBuilder
					{
						DataSource = Path.Combine(tempFolder, "optimizationDb.altdb")
					}.ConnectionString
				)
				{ ParseViaFramework = true };

				optimizationDb.Open();
				using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA journal_mode = WAL", optimizationDb))
					cmd.ExecuteNonQuery();

				blockMappingDb = new SQLiteConnection(
					new SQLiteConnectionStringBuilder
					{
						DataSource = Path.Combine(tempFolder, "blockMappingsDb.altdb")
					}.ConnectionString
				)
				{ ParseViaFramework = true };

				blockMappingDb.Open();
				using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA journal_mode = WAL", blockMappingDb))
					cmd.ExecuteNonQuery();
			}
			catch (Exception ex)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while creating temp databases for optimization", ex);
				throw;
			}
		}

		//Drops the tables in the database then recreates them
		private void ResetDatabase()
		{
			// Called at the start of each dry run, so no blocks, instructions or mappings carry
			// over from an earlier RDF. The instructions id column fixes execution order, because
			// ExecuteInstructionList reads rows ordered by id. op1 to op3 hold offsets and lengths
			// whose meaning depends on the opcode.
			using (SQLiteCommand cmd = new SQLiteCommand("drop table if exists `blocks`", optimizationDb))
				cmd.ExecuteNonQuery();
			using (SQLiteCommand cmd = new SQLiteCommand("drop table if exists `instructions`", optimizationDb))
				cmd.ExecuteNonQuery();

			// ScanLifetimesForBlockOffsets fills only offset. ReadBlockLengths later sets length,
			// leaving it NULL for a block whose header could not be read.
			using (SQLiteCommand cmd = new SQLiteCommand("create table `blocks` (`offset` integer not null, length integer, primary key(`offset`))", optimizationDb))
				cmd.ExecuteNonQuery();
			//action opcode mapping:
			//1 - mark space as used
			//2 - mark space as free
			//3 - copy block
			//4 - upload fsdb
			//5 - update lifetime
			using (SQLiteCommand cmd = new SQLiteCommand("create table `instructions` (`id` integer not null, `opcode` integer not null, `op1` integer, `op2` integer, `op3` integer, primary key(`id`))", optimizationDb))
				cmd.ExecuteNonQuery();

			using (SQLiteCommand cmd = new SQLiteCommand("drop table if exists `blockMappings`", blockMappingDb))
				cmd.ExecuteNonQuery();

			// Keyed by the old offset, so each moved block has one entry. ProcessLifetimes reads
			// it to rewrite lifetime rows.
			using (SQLiteCommand cmd = new SQLiteCommand("create table `blockMappings` (`originalRawDataFileOffset` integer not null, `updatedRawDataFileOffset` integer, primary key(`originalRawDataFileOffset`))", blockMappingDb))
				cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Deletes any leftover BLDB.altdb in the repository temp folder, then calls
		/// FetchOrCreateBlackListDatabase and stores the checksum it returns in the data
		/// verification provider. Errors are traced and rethrown as they are.
		/// </summary>
		private void PrepareBlackListInTempFolder()
		{
			try
			{
				if (dataVerificationProvider == null)
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "dataVerificationProvider is empty...skipping get blacklist database");
					return;
				}
				const string blackListTempFile = "BLDB.altdb";
				string blackListDatabasePath = Paths.Combine(repo.TempFolder, blackListTempFile);
				if (FileOp.Exists(blackListDatabasePath))
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Removing: " + blackListDatabasePath);
					FileOp.SafeDelete(blackListDatabasePath);
				}
				dataVerificationProvider.BlacklistChecksum = repo.FetchOrCreateBlackListDatabase(FileMode.OpenOrCreate, new Telemetry());
			}
			catch (Exception ex)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while preparing blacklist database", ex);
				throw;
			}
		}

		//Logs a file listing of the realm folder to the debug log
		private void LogFileList()
		{
			// Best effort: if the realm base path cannot be obtained, the exception is swallowed
			// and a trace line is written instead. This way logging never interrupts construction
			// or the end of an optimization pass.
			string realmRootPath = null;

			try { realmRootPath = repo.SelectedRealmPathProvider.RealmBasePath; }
			catch { }

			if (realmRootPath != null)
				logger.DebugLogFileList(realmRootPath, "file list in realm after RDF optimization");
			else
				logger.Trace(this, MethodBase.GetCurrentMethod(), "could not get realm base path to log file list");
		}

		//Performs all the steps until the instruction list is created, gathering info about
		// which space is to be freed, copied, truncated etc.
		// This function is also used to compute the potential space to be freed
		// which allows the optimization process to get the details of each RDF and
		// their optimisation potential to choose the best to optimise.
		internal long OptimizeDryRun(int rawDataFileId, out bool delete)
		{
			// Plans the optimization of one RDF against a temporary copy of its free space
			// database. Blocks referenced by lifetimes above a threshold are collected. The
			// threshold is pushed past corrupt headers, and past leaked areas when reclamation is
			// off. PopulateInstructionList then simulates the moves. The result is the file length
			// minus the simulated new size, and delete is set when the file would end up empty.
			delete = false;
			try
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("starting dry run for rdf {0}", rawDataFileId));
				logger.Trace(this, MethodBase.GetCurrentMethod(), "resetting optimizationDb");
				ResetDatabase();  //dry run will populate this later
				string destFile = Path.Combine(tempFolder, "fsdb.altdb");

				//Download free space db to freespace db path
				string fsdbPath = repo.SelectedRealmPathProvider.GetFreeSpaceDbPath(rawDataFileId);
				var locker = locks.FirstOrDefault(x => String.Equals(fsdbPath, x.FilePath));
				if (locker == null)
					throw new InvalidOperationException("Could not find associated lock for file: " + fsdbPath);
				
				CheckAbort();

				logger.Trace(this, MethodBase.GetCurrentMethod(), "fetching fsdb from \"" + fsdbPath + "\" to \"" + destFile + "\"");
				using (var destStream = new AltFileStream(destFile, AltFileStream.OpenMode.Create))
					repo.FetchFreeSpaceDatabaseForRetention(fsdbPath, destStream, locker);
				CheckAbort();

				logger.Trace(this, MethodBase.GetCurrentMethod(), "opening fsdb and rdf");
				long firstFit;
				long threshold;
				using (FreeSpaceDatabase fsdb = new FreeSpaceDatabase(destFile, logger))
				using (RawDataFile rdfile = new RawDataFile(repo.SelectedRealmPathProvider, rawDataFileId, logger))
				{
					rdfile.OpenForBackup(false, repo.ConfigurationProvider);
					fsdb.Open(FileMode.Open);
					long before, beforeUsed;
					fsdb.GetMetadata(out before, out beforeUsed);
					logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("RDF {0} stats at beginning of dry run: Size={1}, Used Space={2}", rawDataFileId, before, beforeUsed));

					// firstFit is the real length of the RDF stream, while fsdb.RawDataFileSize is
					// the length recorded in the free space database. The reclaimed figure is
					// measured from the real length.
					firstFit = rdfile.stream.Length;

					//not optimize empty db-s
					if (before == 0)
					{
						// An empty file needs a single instruction, a truncation to 0, which
						// ExecuteInstructionList follows by deleting the RDF and its free space
						// database. The whole current length is reported as reclaimed.
						using (var cmd = new SQLiteCommand(String.Format("insert into `instructions` (`id`, `opcode`, `op1`, `op2`, `op3`) values (0,{0},0,NULL,NULL)", (int)InstructionOpcode.TruncateRdf), optimizationDb))
							cmd.ExecuteNonQuery();
						delete = true;
						return firstFit;
					}

					logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("rdf file size: {0}", firstFit));

					logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("rdf virtual length: {0}", fsdb.RawDataFileSize));

					//Calculate offset for the right side threshold using the optimal length encapped.
					threshold = Math.Max(fsdb.RawDataFileSize - repo.ConfigurationProvider.RdfOptimisationCappingSize, 0);

					// Example: virtual size 10 GB and capping size 4 GB give 6 GB. A virtual size
					// below the capping size gives 0, so the whole file is considered.
					logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Calculated threshold as {0}", threshold));

					//fsdb might be smaller than defaultcapsize..
					logger.Trace(this, MethodBase.GetCurrentMethod(), "querying fsdb for updated thresholdOffset");
					// The value returned by GetRdfThreshold replaces the computed one, and
					// ScanLifetimesForBlockOffsets collects only blocks at or above it.
					threshold = fsdb.GetRdfThreshold(threshold);

					logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("updated threshold is {0}", threshold));

					CheckAbort();
					logger.Trace(this, MethodBase.GetCurrentMethod(), "scanning lifetimes for block offsets");
					// These three steps depend on each other in this order. Lengths are read only
					// for offsets already in the blocks table, and the corrupt-header check looks
					// for rows whose length stayed NULL.
					ScanLifetimesForBlockOffsets(rawDataFileId, threshold);

					CheckAbort();
					logger.Trace(this, MethodBase.GetCurrentMethod(), "reading block lengths from the RDF");
					ReadBlockLengths(rdfile);

					logger.Trace(this, MethodBase.GetCurrentMethod(), "checking for any blocks whose header was corrupt");
					CheckAbort();
					threshold = UpdateThresholdAndCheckForCorruptHeaders(threshold, fsdb.RawDataFileSize);
					logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("current threshold {0}", threshold));

					logger.Trace(this, MethodBase.GetCurrentMethod(), "scanning for leaked areas");
					CheckAbort();
					// At this point every NULL-length row lies below the updated threshold, and
					// the scan reports only areas at or above it.
					var areasToFree = ScanFsdbForUnaccountedForAreas(fsdb, threshold); //in case there are freespace areas that have been lost
					if (areasToFree.Count > 0)
					{
						//Report progress to track current phase
						Progress(RdfOptimizationEventArgs.OperationType.Generating, 0, 0, rawDataFilesRemaining: rdfIds.Count, currentRDF: rdfId, message: "Freeing leaked areas");
						var freedspace = areasToFree.Sum(x => x.Value);
						logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("{0} leaked areas have been found totaling {1} bytes", areasToFree.Count, freedspace));

						// With reclamation on, the leaked areas are marked free in the temporary
						// copy inside a transaction that is rolled back if any reclaim fails. The
						// threshold stays where it is.
						if (freeLeakedBlocks)
						{
							logger.Trace(this, MethodBase.GetCurrentMethod(), "freeing leaked areas");
							fsdb.BeginTransaction();
							try
							{
								foreach (var area in areasToFree)
									fsdb.Reclaim(area.Key, area.Value);

								fsdb.CommitTransaction(true);
							}
							catch
							{
								fsdb.RollbackTransaction();
								throw;
							}
							logger.Trace(this, MethodBase.GetCurrentMethod(), "freed leaked areas");
							fsdb.GetMetadata(out before, out beforeUsed);
							logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("RDF {0} stats after freeing leaked areas: Size={1}, Used Space={2}", rawDataFileId, before, beforeUsed));
						}
						else
						{
							//we have to adjust threshold
							KeyValuePair<long, long> lastArea = areasToFree.Last();
							// Without reclamation, the threshold jumps to the end of the highest
							// leaked area, because the SortedDictionary is ordered by offset.
							// Example: areas {1200: 800, 4500: 500} move the threshold to 5000.
							logger.Trace(this, MethodBase.GetCurrentMethod(), "adjusting threshold past the last leaked area");
							threshold = lastArea.Key + lastArea.Value;
							logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("threshold updated to {0}", threshold));
						}

					}
					logger.Trace(this, MethodBase.GetCurrentMethod(), "deleting blocks that fall below the threshold from the optimization db");
					CheckAbort();
					// Dropping blocks below the threshold means they are neither moved nor counted
					// when PopulateInstructionList sizes its instruction ids.
					using (SQLiteCommand cmd = new SQLiteCommand("delete from `blocks` where offset < @A", optimizationDb))
					{
						cmd.Parameters.Add("@A", DbType.Int64);
						cmd.Parameters["@A"].Value = threshold;
						cmd.ExecuteNonQuery();
					}

					logger.Trace(this, MethodBase.GetCurrentMethod(), "Generating instruction list");
					CheckAbort();
					// PopulateInstructionList returns the simulated new size of the file; 0 means
					// no block remains, so the file will be deleted. Example: a 1000-byte file
					// with a simulated size of 600 reports 400 bytes reclaimed.
					threshold = PopulateInstructionList(fsdb, threshold);
					if (threshold == 0)
					{
						delete = true;
					}
				}
				logger.Trace(this, MethodBase.GetCurrentMethod(), "dry run finished");
				logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("space reclaimed in RDF {0}: {1}", rawDataFileId, firstFit - threshold));
				return firstFit - threshold;
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while performing dry run", ex);
				throw new Exception("ALTERR_RDFOPT_012");
			}
		}

		//Transforms the instruction list in the optimization db into a set of actions to be performed in fsdb as well as in the rdf and lifetime files
		//Recomputes the threshold
		private long PopulateInstructionList(FreeSpaceDatabase fsdb, long threshold)
		{
			// Simulates each move on the free space copy inside a transaction that the finally
			// block always rolls back, so the copy ends unchanged. Only the instruction rows and
			// block mappings are kept. The returned size is read before that rollback. Failures
			// other than cancellation become ALTERR_RDFOPT_008.
			try
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "starting fsdb transaction");
				CheckAbort();
				fsdb.BeginTransaction();
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while creating instruction list", ex);
				throw new Exception("ALTERR_RDFOPT_008");
			}
			try
			{
				//first we compute the id of each instruction to help us work out the number of divisions there'll be in the optimization process
				logger.Trace(this, MethodBase.GetCurrentMethod(), "getting number of blocks from optimization db");
				long numBlocks;
				using (SQLiteCommand cmd = new SQLiteCommand("select count(*) from `blocks`", optimizationDb))
				using (SQLiteDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SingleRow))
				{
					if (reader.Read())
						numBlocks = reader.GetInt64(0);
					else
						throw new Exception("block count query returned null");
				}
				logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("{0} blocks found in optimization db", numBlocks));
				Progress(RdfOptimizationEventArgs.OperationType.Generating, 0, numBlocks, rawDataFilesRemaining: rdfIds.Count, currentRDF: rdfId, message: "Generating instruction list");
				//copy instructions per block will be 2, plus one mark free instruction
				//there will be 9 constant number of other instructions

				long lastProgress = 0;
				Stopwatch sw = Stopwatch.StartNew();
				long processed = 0;

				// Ids are laid out before any row is written. Example with 3 blocks: begin 0,
				// MarkUsed/Copy pairs 1 to 6, commit 7, upload 8, lifetimes 9, begin 10, MarkFree
				// 11 to 13, increment 14, commit 15, upload 16, truncate 17. If the loop stops
				// early, the unused ids stay empty; execution needs ascending ids, not contiguous
				// ones.
				long transactionStart1Idx = 0;
				long copyIdx = transactionStart1Idx + 1;
				long transactionEnd1Idx = copyIdx + (2 * numBlocks);
				long uploadFreespaceDb1Idx = transactionEnd1Idx + 1;
				long lifetimeUpdateIdx = uploadFreespaceDb1Idx + 1;
				long transactionStart2Idx = lifetimeUpdateIdx + 1;
				long markFreeIdx = transactionStart2Idx + 1;
				long incrementIdx = markFreeIdx + numBlocks;
				long transactionEnd2Idx = incrementIdx + 1;
				long uploadFreespaceDb2Idx = transactionEnd2Idx + 1;
				long truncateRdfIdx = uploadFreespaceDb2Idx + 1;

				logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("transactionstart1 id: {0}", transactionStart1Idx));
				logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("copy              id: {0} - {1}", copyIdx, copyIdx + (2 * numBlocks) - 1));
				logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("transactionend1   id: {0}", transactionEnd1Idx));
				logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("uploadfsdb1       id: {0}", uploadFreespaceDb1Idx));
				logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("processlifetimes  id: {0}", lifetimeUpdateIdx));
				logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("transactionstart2 id: {0}", transactionStart2Idx));
				logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("markfree          id: {0} - {1}", markFreeIdx, markFreeIdx + numBlocks - 1));
				logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("inc opt count     id: {0}", incrementIdx));
				logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("transactionend2   id: {0}", transactionEnd2Idx));
				logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("uploadfsdb2       id: {0}", uploadFreespaceDb2Idx));
				logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("truncaterdf       id: {0}", truncateRdfIdx));

				logger.Trace(this, MethodBase.GetCurrentMethod(), "generating copy instructions");
				using (SQLiteTransaction blockMappingsTransaction = blockMappingDb.BeginTransaction())
				using (SQLiteTransaction optimizationTransaction = optimizationDb.BeginTransaction())
				using (SQLiteCommand cmdInsert = new SQLiteCommand("insert into `instructions` (`id`, `opcode`, `op1`, `op2`, `op3`) values (@A,@B,@C,@D,@E)", optimizationDb))
				using (SQLiteCommand cmdInsertBlockMapping = new SQLiteCommand("insert into `blockMappings` (`originalRawDataFileOffset`, `updatedrawDataFileOffset`) values (@A, @B)", blockMappingDb))
				{
					cmdInsertBlockMapping.Parameters.Add(new SQLiteParameter(DbType.Int64) { ParameterName = "@A" });
					cmdInsertBlockMapping.Parameters.Add(new SQLiteParameter(DbType.Int64) { ParameterName = "@B" });
					cmdInsertBlockMapping.Prepare();

					SQLiteParameter paramID = new SQLiteParameter(DbType.Int64) { ParameterName = "@A" };
					SQLiteParameter paramAction = new SQLiteParameter(DbType.Int32) { ParameterName = "@B" };
					SQLiteParameter paramOp1 = new SQLiteParameter(DbType.Int64) { ParameterName = "@C" };
					SQLiteParameter paramOp2 = new SQLiteParameter(DbType.Int64) { ParameterName = "@D" };
					SQLiteParameter paramOp3 = new SQLiteParameter(DbType.Int64) { ParameterName = "@E" };
					cmdInsert.Parameters.Add(paramID);
					cmdInsert.Parameters.Add(paramAction);
					cmdInsert.Parameters.Add(paramOp1);
					cmdInsert.Parameters.Add(paramOp2);
					cmdInsert.Parameters.Add(paramOp3);
					cmdInsert.Prepare();

					// The parameters are prepared once and reused. op1 to op3 start as NULL
					// because the fixed instructions below carry no operands.
					paramOp1.Value = null;
					paramOp2.Value = null;
					paramOp3.Value = null;

					//first instruction is to begin transaction
					paramID.Value = transactionStart1Idx;
					// Order of execution: destinations are marked used and data is copied in the
					// first transaction, and that state is uploaded. Lifetimes are then repointed
					// to the copies. Only after that are old locations freed, the count
					// incremented and the database uploaded again, before truncation. An uploaded
					// free space database therefore never shows a block's old location as free
					// while lifetimes still point at it.
					paramAction.Value = (int)InstructionOpcode.BeginTransaction;
					cmdInsert.ExecuteNonQuery();

					//last copy instruction is to commit transaction
					paramID.Value = transactionEnd1Idx;
					paramAction.Value = (int)InstructionOpcode.CommitTransaction;
					cmdInsert.ExecuteNonQuery();

					//second transaction is the fsdb update 
					paramID.Value = transactionStart2Idx;
					paramAction.Value = (int)InstructionOpcode.BeginTransaction;
					cmdInsert.ExecuteNonQuery();

					//last third instruction is to commit transaction
					paramID.Value = transactionEnd2Idx;
					paramAction.Value = (int)InstructionOpcode.CommitTransaction;
					cmdInsert.ExecuteNonQuery();

					paramID.Value = incrementIdx;
					paramAction.Value = (int)InstructionOpcode.IncrementOptimizationCount;
					cmdInsert.ExecuteNonQuery();

					paramID.Value = uploadFreespaceDb1Idx;
					paramAction.Value = (int)InstructionOpcode.UploadFsdb;
					cmdInsert.ExecuteNonQuery();

					paramID.Value = uploadFreespaceDb2Idx;
					paramAction.Value = (int)InstructionOpcode.UploadFsdb;
					cmdInsert.ExecuteNonQuery();

					paramID.Value = lifetimeUpdateIdx;
					paramAction.Value = (int)InstructionOpcode.ProcessLifetimes;
					cmdInsert.ExecuteNonQuery();

					// Blocks are visited from the highest offset down, so those furthest into the
					// file are placed first. Each one asks FindFirstFit for a chunk of its length
					// in the simulated database.
					using (SQLiteCommand cmd = new SQLiteCommand("select `offset`, `length` from `blocks` order by `offset` desc", optimizationDb))
					using (SQLiteDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleResult))
					{
						while (reader.Read())
						{
							CheckAbort();
							//for each block determine if space exists somewhere in the fsdb to fit it and if this space is to the left of the block
							//if an optimisation was returned and it matches the above then this block has a copy instruction in the optimizationDb
							long blockOffset = reader.GetInt64(0);
							// blockLength includes RawDataFileHeaderLength, as stored by
							// ReadBlockLengths.
							int blockLength = reader.GetInt32(1);

							// The threshold can rise inside this loop, so a block may fall below
							// it. Offsets descend, so every remaining block is below it too, and
							// the loop ends.
							if (blockOffset < threshold)
								break;

							// If no chunk of the needed size exists, the whole plan fails with
							// ALTERR_RDFOPT_011.
							FreeSpaceDatabase.FreeSpaceChunk chunk = fsdb.FindFirstFit(blockLength);
							if (chunk == null)
								throw new Exception("ALTERR_RDFOPT_011");

							long bestOptimisationOffset = chunk.ChunkOffset;
							// A fit at or beyond the block's own offset would not move it towards
							// the start, and the loop stops at the first such block.
							if (bestOptimisationOffset >= blockOffset)
								break;

							//before markings, check if optimization offset+block length is over threshold
							if ((chunk.ChunkOffset + blockLength) > threshold)
							{
								// Raises the threshold to the end of the new location when that
								// location reaches past it. Example: threshold 5000, chunk at 4800
								// and block length 400 give a new threshold of 5200.
								threshold = bestOptimisationOffset + blockLength;
							}

							// The n-th moved block gets MarkUsed at copyIdx + 2n, Copy at copyIdx
							// + 2n + 1 and MarkFree at markFreeIdx + n, matching the layout above.
							long copyId = copyIdx + processed * 2;

							//copy id - chunk is free space, so mark space as used
							fsdb.MarkAsUsed(bestOptimisationOffset, blockLength - Lannoto.Contracts.Deduplication.Utils.RDFUtilities.RawDataFileHeaderLength);
							// The simulated MarkAsUsed and the one replayed by
							// ExecuteInstructionList both subtract RawDataFileHeaderLength from
							// the stored length, while reclaiming uses the full length. The
							// instruction row keeps the full length.
							paramID.Value = copyId;
							paramAction.Value = (int)InstructionOpcode.MarkUsed;
							paramOp1.Value = bestOptimisationOffset;
							paramOp2.Value = blockLength;
							paramOp3.Value = null;
							cmdInsert.ExecuteNonQuery();

							//copy id + 1
							paramID.Value = copyId + 1L;
							paramAction.Value = (int)InstructionOpcode.Copy;
							paramOp1.Value = blockOffset;
							paramOp2.Value = blockLength;
							paramOp3.Value = bestOptimisationOffset;
							cmdInsert.ExecuteNonQuery();

							// Records the old offset against the new one; ProcessLifetimes applies
							// this pair to the lifetime rows of this RDF.
							cmdInsertBlockMapping.Parameters["@A"].Value = blockOffset;
							cmdInsertBlockMapping.Parameters["@B"].Value = bestOptimisationOffset;
							//log the block mapping in the map db
							cmdInsertBlockMapping.ExecuteNonQuery();

							//mark free id + block num
							fsdb.Reclaim(blockOffset, blockLength);
							// The old area is freed in the simulation at once, but its MarkFree
							// row sits in the second transaction block, after ProcessLifetimes.
							paramID.Value = markFreeIdx + processed;
							paramAction.Value = (int)InstructionOpcode.MarkFree;
							paramOp1.Value = blockOffset;
							paramOp2.Value = blockLength;
							paramOp3.Value = null;
							cmdInsert.ExecuteNonQuery();

							processed++;

							long timeStamp = sw.ElapsedTicks;
							if (lastProgress == 0 || timeStamp - lastProgress > ProgressPeriod)
							{
								lastProgress = timeStamp;
								Progress(RdfOptimizationEventArgs.OperationType.Generating, processed, numBlocks, rawDataFilesRemaining: rdfIds.Count, currentRDF: rdfId, message: "Generating instruction list");
							}
						}
					}

					logger.Trace(this, MethodBase.GetCurrentMethod(), "copy instructions generated");
					// The new length is whatever the simulated database now reports as the file
					// size. It becomes the truncation point and the return value.
					threshold = fsdb.RawDataFileSize;
					long recomputed, recomputedUsed;
					fsdb.GetMetadata(out recomputed, out recomputedUsed);
					logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("RDF stats after dry run: Size={0}, Used Space={1}", recomputed, recomputedUsed));

					logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("threshold is {0}", threshold));
					paramID.Value = truncateRdfIdx;
					paramAction.Value = (int)InstructionOpcode.TruncateRdf;
					paramOp1.Value = threshold;
					paramOp2.Value = null;
					paramOp3.Value = null;
					cmdInsert.ExecuteNonQuery();

					CheckAbort();
					// An abort before a commit leaves that transaction open, and it is rolled back
					// when its using block disposes it. ResetDatabase rebuilds both tables at the
					// next dry run.
					optimizationTransaction.Commit();
					CheckAbort();
					blockMappingsTransaction.Commit();
				}
				logger.Trace(this, MethodBase.GetCurrentMethod(), "instruction list populated");
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while creating instruction list", ex);
				throw new Exception("ALTERR_RDFOPT_008");
			}
			finally
			{
				try
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "rolling back fsdb transaction");
					fsdb.RollbackTransaction(); //not required since nothing has been altered but an exception may have occurred
					// An abort requested during planning is still noticed here, after the
					// rollback, even when the main block finished.
					CheckAbort();
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (Exception ex)
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while creating instruction list", ex);
					throw new Exception("ALTERR_RDFOPT_008");
				}
			}
			logger.Trace(this, MethodBase.GetCurrentMethod(), "instruction list generation complete");
			// A final 1-of-1 report tells listeners the generating phase is done.
			Progress(RdfOptimizationEventArgs.OperationType.Generating, 1L, 1L, rawDataFilesRemaining: rdfIds.Count, currentRDF: rdfId, message: "Generating instruction list");
			return threshold;
		}

		//Executes the instruction list in the optimization db to perform an optimization
		//Provides the newly calculated size and space usage to the caller
		private void ExecuteInstructionList(int rawDataFileId, out long rdfSize, out long rdfUsage)
		{
			// Replays the plan against the real files. A fresh copy of the free space database is
			// downloaded into fsdb.altdb, replacing the dry-run copy, and each instruction is
			// applied in id order. rdfSize and rdfUsage start from the downloaded metadata and are
			// updated after each upload. Failures other than cancellation become
			// ALTERR_RDFOPT_002.
			try
			{
				if (optimizationDb.State != ConnectionState.Open)
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Error: Expected to have optimization db open.");
					throw new InvalidOperationException("Error: Expected to have optimization db open.");
				}

				DateTime progressTimer = DateTime.MinValue;
				long progress = 0;//number of completed instructions
				long total = 0;
				using (SQLiteCommand cmd = new SQLiteCommand("select count(`id`) from `instructions`", optimizationDb))
					total = (long)cmd.ExecuteScalar();

				using (SQLiteCommand cmd = new SQLiteCommand($"select `id`, `opcode`, `op1`, `op2`, `op3` from `instructions` order by `id`", optimizationDb))
				using (SQLiteDataReader reader = cmd.ExecuteReader())
				{
					string tempFreespaceDbPath = Path.Combine(tempFolder, "fsdb.altdb");
					string fsdbPath = repo.SelectedRealmPathProvider.GetFreeSpaceDbPath(rawDataFileId);
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Executing rdf optimization instruction list on : " + fsdbPath);
					var locker = locks.FirstOrDefault(x => String.Equals(fsdbPath, x.FilePath));
					if (locker == null)
						throw new InvalidOperationException("Could not find associated lock for file: " + fsdbPath);

					CheckAbort();
					// -1 marks that no CommitTransaction has run yet. UploadFsdb checks it, so an
					// upload can never send sizes that were not read.
					long rdfFullSize = -1;
					long rdfUsedSize = -1;

					// The value returned by the fetch is handed to each upload and replaced by
					// what that upload returns, chaining both uploads of a plan.
					byte[] fragmentOfFileRead;
					using (var destStream = new AltFileStream(tempFreespaceDbPath, AltFileStream.OpenMode.Create))
						fragmentOfFileRead = repo.FetchFreeSpaceDatabaseForRetention(fsdbPath, destStream, locker);
					
					using (FreeSpaceDatabase updatedDb = new FreeSpaceDatabase(tempFreespaceDbPath, logger))
					using (RawDataFile rdfile = new RawDataFile(repo.SelectedRealmPathProvider, rawDataFileId, logger))
					{
						updatedDb.Open(FileMode.Open);
						rdfile.OpenForBackup(false, repo.ConfigurationProvider);
						updatedDb.GetMetadata(out rdfSize, out rdfUsage);
						int colIdxOpcode = reader.GetOrdinal("opcode");
						int colIdxOp1 = reader.GetOrdinal("op1");
						int colIdxOp2 = reader.GetOrdinal("op2");
						int colIdxOp3 = reader.GetOrdinal("op3");
						while (reader.Read())
						{
							progress++;
							// Opcodes are read as Int64 and cast to the enum; a value with no
							// matching case stops execution with an exception.
							switch ((InstructionOpcode)reader.GetInt64(colIdxOpcode))
							{
								case InstructionOpcode.MarkUsed:
									CheckAbort();
									long markUseOffset = reader.GetInt64(colIdxOp1);
									int markUseLength = reader.GetInt32(colIdxOp2);
									if (logInstructionList)
										logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("IL: MarkInUse(offset:{0}, length:{1})", markUseOffset, markUseLength));
									// Uses the same length arithmetic as the simulation in
									// PopulateInstructionList.
									updatedDb.MarkAsUsed(markUseOffset, markUseLength - Lannoto.Contracts.Deduplication.Utils.RDFUtilities.RawDataFileHeaderLength);
									break;
								case InstructionOpcode.MarkFree:
									long markFreeOffset = reader.GetInt64(colIdxOp1);
									int markFreeLength = reader.GetInt32(colIdxOp2);
									if (logInstructionList)
										logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("IL: MarkFree(offset:{0}, length:{1})", markFreeOffset, markFreeLength));
									updatedDb.Reclaim(markFreeOffset, markFreeLength);
									break;
								case InstructionOpcode.Copy:
									CheckAbort();
									long copySourceOffset = reader.GetInt64(colIdxOp1);
									int copyBlockLength = reader.GetInt32(colIdxOp2);
									long copyDestinationOffset = reader.GetInt64(colIdxOp3);
									if (logInstructionList)
										logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("IL: Copy(sourceOffset:{0}, length:{1}, destinationOffset:{2})", copySourceOffset, copyBlockLength, copyDestinationOffset));
									// Moves data inside the RDF; the destination was marked used
									// earlier in the same free space transaction.
									CopyBlock(rdfile.stream, copySourceOffset, copyDestinationOffset, copyBlockLength);
									break;
								case InstructionOpcode.UploadFsdb:
									if (logInstructionList)
										logger.Trace(this, MethodBase.GetCurrentMethod(), "IL: UploadFreespaceDatabase()");
									if (rdfFullSize < 0)
									{
										string msg = "error: Cannot call upload before calling CommitTransaction. Please review the instruction list.";
										logger.Trace(this, MethodBase.GetCurrentMethod(), msg);
										throw new InvalidOperationException(msg);
									}
									using (CompatibleFileStream fsStream = new CompatibleFileStream(tempFreespaceDbPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, logger))
										fragmentOfFileRead = repo.PutFreeSpaceDatabaseForRetention(
											fsdbPath,
											fsStream,
											rdfFullSize,
											rdfUsedSize,
											locker,
											fragmentOfFileRead,
											new Telemetry()
										);

									// These become the caller's rdfSize and rdfUsage, so the
									// caller receives the sizes read at the last commit before the
									// final upload.
									rdfSize = rdfFullSize;
									rdfUsage = rdfUsedSize;
									logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("RDF stats after uploading fsdb: Size={0}, Used Space={1}", rdfFullSize, rdfUsedSize));
									break;
								case InstructionOpcode.ProcessLifetimes:
									if (logInstructionList)
										logger.Trace(this, MethodBase.GetCurrentMethod(), "IL: ProcessLifetimes()");
									ProcessLifetimes(rawDataFileId);
									break;
								case InstructionOpcode.BeginTransaction:
									if (logInstructionList)
										logger.Trace(this, MethodBase.GetCurrentMethod(), "IL: Begin transaction");
									updatedDb.BeginTransaction();
									break;
								case InstructionOpcode.CommitTransaction:
									if (logInstructionList)
										logger.Trace(this, MethodBase.GetCurrentMethod(), "IL: Commit transaction");
									updatedDb.CommitTransaction(true);
									// Commit is the only place where the sizes used by UploadFsdb
									// are read, so each upload reports the state as of the latest
									// commit.
									updatedDb.GetMetadata(out rdfFullSize, out rdfUsedSize);
									break;
								case InstructionOpcode.TruncateRdf:
									long truncationPoint = reader.GetInt64(colIdxOp1);
									if (logInstructionList)
										logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("IL: TruncateRdf(truncationPoint:{0})", truncationPoint));
									// op1 is the simulated new size; SetLength cuts off everything
									// from that offset on.
									rdfile.stream.SetLength(truncationPoint);
									// A zero length means no block remains. Both handles are
									// disposed before the files are deleted, and the lock found
									// for the free space database is set to AutoDelete. The
									// tracking file drops the FreeSpaceDb and
									// ActiveLifetimeDatabase records whose payload id is this RDF.
									// If no lock is found, nothing is deleted.
									if (truncationPoint == 0) //no blocks
									{
										rdfile.Dispose();
										updatedDb.Dispose();
										string fsdb = repo.SelectedRealmPathProvider.GetFreeSpaceDbPath(rawDataFileId);
										string rdf = repo.SelectedRealmPathProvider.GetRawDataFilePath(rawDataFileId);
										FileLocker rdfLocker = locks.FirstOrDefault(x => String.Equals(x.FilePath, fsdb));
										if (rdfLocker != null)
										{
											rdfLocker.AutoDelete = true;

											trackingFile.RewriteTrackingFile(trackingFile.UpdateAndReadAll().Where(x => (x.Category != Categories.FreeSpaceDb && x.Category != Categories.ActiveLifetimeDatabase || ((IdPayload)x.Payload).Id != rawDataFileId)).ToList());

											FileOp.SafeDelete(fsdb);
											FileOp.SafeDelete(rdf);
										}
									}
									break;
								case InstructionOpcode.IncrementOptimizationCount:
									//increment the optimization count stored in the freespace db
									int.TryParse(updatedDb[FreeSpaceOptimizationCountField], out int optCount);
									if (logInstructionList)
										logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("IL: Increment optimization count from {0}", optCount));
									updatedDb[FreeSpaceOptimizationCountField] = (++optCount).ToString();
									break;
								case InstructionOpcode.ProcessMappings:
									if (logInstructionList)
										logger.Trace(this, MethodBase.GetCurrentMethod(), "IL: ProcessMappings");
									ProcessMappings();
									break;
								default:
									logger.Trace(this, MethodBase.GetCurrentMethod(), "Encountered an unknown opcode in rdf optimization instruction list.");
									throw new InvalidOperationException("Encountered an unknown opcode in rdf optimization instruction list.");
							}

							// progressTimer starts at DateTime.MinValue, so the first instruction
							// reports at once; later reports come at least 10 seconds apart.
							if (DateTime.UtcNow > progressTimer)
							{
								progressTimer = DateTime.UtcNow.AddSeconds(10);
								Progress(RdfOptimizationEventArgs.OperationType.Optimizing, progress, total);
							}
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "The operation was aborted");
				throw;
			}
			catch (Exception ex)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while reading the optimizationDb to execute optimization instruction list.", ex);
				throw new Exception("ALTERR_RDFOPT_002");
			}
		}


		/// <summary>
		/// Turns each mapping and interim mapping database into its partial counterpart. The
		/// tracking file is rewritten first, with the categories switched and the same payloads,
		/// and then ProcessPartial moves the files. ProcessPartial skips entries whose partial file
		/// already exists, so a run after an interruption only finishes the remaining moves.
		/// </summary>
		private void ProcessMappings()
		{
			logger.Trace(this, MethodBase.GetCurrentMethod(), "Rewriting tracking file to replace all mapping and interim entries with partial mapping and partial interim entries");
			var newRecords = new List<Record>();
			foreach (var rec in trackingFile.UpdateAndReadAll())
			{
				switch (rec.Category)
				{
					case Categories.MappingDb:
						var payload = (Stores.RecordBased.VmIdTimestampPayload)rec.Payload;
						logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating tracking to partial mapping: " + payload.Summary);
						newRecords.Add(new Record(Categories.PartialMappingDb, payload));
						break;
					case Categories.InterimMappingDb:
						payload = (Stores.RecordBased.VmIdTimestampPayload)rec.Payload;
						logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating tracking to partial interim: " + payload.Summary);
						newRecords.Add(new Record(Categories.PartialInterimMappingDb, payload));
						break;
					default:
						newRecords.Add(rec);
						break;
				}
			}
			logger.Trace(this, MethodBase.GetCurrentMethod(), "Rewriting tracking file");
			trackingFile.RewriteTrackingFile(newRecords);

			// Mapping files are moved before interim ones.
			ProcessPartial(Categories.PartialMappingDb);
			ProcessPartial(Categories.PartialInterimMappingDb);
		}

		/// <summary>
		/// Accepts only PartialMappingDb and PartialInterimMappingDb, each paired with the category
		/// whose file is moved. A record whose partial file already exists is skipped, and a
		/// missing source file throws.
		/// </summary>
		private void ProcessPartial(Categories partialType)
		{
			string displayType;
			Categories modernType;
			switch (partialType)
			{
				case Categories.PartialMappingDb:
					displayType = "mapping";
					modernType = Categories.MappingDb;
					break;
				case Categories.PartialInterimMappingDb:
					displayType = "interim";
					modernType = Categories.InterimMappingDb;
					break;
				default:
					throw new ArgumentException("PartialType should be PartialMappingDb or PartialInterimMappingDb");
			}
			// Filters on the partial category that ProcessMappings has just written into the
			// tracking file.
			foreach (var rec in trackingFile.UpdateAndReadAll().Where(x => x.Category == partialType))
			{
				var payload = (Stores.RecordBased.VmIdTimestampPayload)rec.Payload;
				string partialFileName = payload.GetFilePath(repo.SelectedRealmPathProvider, partialType);
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Partial " + displayType + " file path: " + partialFileName);
				if (FileOp.Exists(partialFileName))
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Partial " + displayType + " file already exists");
					continue;
				}
				string modernFileName = payload.GetFilePath(repo.SelectedRealmPathProvider, modernType);
				logger.Trace(this, MethodBase.GetCurrentMethod(), displayType + " file path: " + modernFileName);

				if (!FileOp.Exists(modernFileName))
					throw new Exception(displayType + " file not found at " + modernFileName);

				string oldFileNameOld = String.Format("{0}.old", modernFileName);

				if (FileOp.Exists(oldFileNameOld))
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), ".old " + displayType + " file found at " + oldFileNameOld + ". Deleting");
					FileOp.SafeDelete(oldFileNameOld);
				}
				logger.Trace(this, MethodBase.GetCurrentMethod(), "renaming " + displayType + " file " + modernFileName);

				logger.Trace(this, MethodBase.GetCurrentMethod(), "locking " + displayType + " file");
				// The source locker's stream is read in full while it is exclusively locked, then
				// written into the partial file's locker before the data file moves. The partial
				// file thus starts with the same lock data.
				using (FileLocker modernLocker = repo.CreateFileLocker(modernFileName, true))
				{
					modernLocker.LockExclusive(lockTimeout);
					logger.Trace(this, MethodBase.GetCurrentMethod(), "reading lock data");
					Stream s = modernLocker.Stream;
					s.Position = 0;
					long lockFileSize = s.Length;
					byte[] buffer = new byte[lockFileSize];
					// ReadFull must return every byte; a short read throws before anything is
					// written.
					if (s.ReadFull(buffer, 0, (int)lockFileSize) != lockFileSize)
						throw new Exception("An error occurred while copying lock file");

					logger.Trace(this, MethodBase.GetCurrentMethod(), "will be moving the file to " + partialFileName);
					logger.Trace(this, MethodBase.GetCurrentMethod(), "locking partial " + displayType);
					using (FileLocker partialLocker = repo.CreateFileLocker(partialFileName, true))
					{
						partialLocker.LockExclusive(lockTimeout);
						logger.Trace(this, MethodBase.GetCurrentMethod(), "copying lock data");
						Stream s2 = partialLocker.Stream;
						s2.Position = 0;
						s2.Write(buffer, 0, (int)lockFileSize);
						s2.Flush();
						logger.Trace(this, MethodBase.GetCurrentMethod(), "moving " + displayType);
						// The move happens while both locks are held. The source locker is then
						// marked AutoDelete before its using block disposes it.
						FileOp.SafeMove(modernFileName, partialFileName, true, true);
					}
					logger.Trace(this, MethodBase.GetCurrentMethod(), "setting old " + displayType + " lock to autodelete");
					modernLocker.AutoDelete = true;
				}
				logger.Trace(this, MethodBase.GetCurrentMethod(), displayType + " file processed");
			}
		}

		//Copies a block from one point in the rdf to another using a temporary buffer.
		private void CopyBlock(Stream rdfStream, long sourceOffset, long destinationOffset, int length)
		{
			// The whole block is buffered in memory, one allocation of length bytes per copy. A
			// single Read must return the full length; anything less throws instead of writing a
			// partial block.
			byte[] blockBuffer = new byte[length];
			rdfStream.Seek(sourceOffset, SeekOrigin.Begin);
			int read = rdfStream.Read(blockBuffer, 0, length);
			if (read != length)
			{
				//this should never happen. if it does, there is danger of data loss - so we must quit here
				string msg = $"We cannot read less bytes (read {read} bytes) than we are expecting to read ({length})! This can cause corruption.";
				logger.Trace(this, MethodBase.GetCurrentMethod(), msg);
				throw new InvalidOperationException(msg);
			}
			rdfStream.Seek(destinationOffset, SeekOrigin.Begin);
			rdfStream.Write(blockBuffer, 0, length);
		}

		/// <summary>
		/// For each tracked lifetime database, a copy is downloaded into lifetimeDB.altdb and
		/// attached to blockMappingDb as LIFETIME. Offsets for this RDF are rewritten from
		/// blockMappings, the copy is detached, and it is uploaded again only if a row changed.
		/// Errors other than cancellation are wrapped as ALTERR_RDFOPT_003, with the cause kept as
		/// the inner exception.
		/// </summary>
		private void ProcessLifetimes(int rawDataFileId)
		{
			try
			{
				string tempLifetimeDestFile = Path.Combine(tempFolder, "lifetimeDB.altdb");
				foreach (var payload in trackingFile.UpdateAndReadAll().Where(x => x.Category == Categories.LifetimeDb).Select(x => ((Stores.RecordBased.VmIdPayload)x.Payload).Entity))

				{
					string fullPath = repo.SelectedRealmPathProvider.GetLifetimeDbPath(payload);
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Processing lifetimes: " + fullPath);
					FileLocker locker = locks.FirstOrDefault(x => String.Equals(fullPath, x.FilePath));
					if (locker == null)
						throw new Exception("Could not find associated lock for file [" + fullPath + "] while processing lifetimes.");

					byte[] fileBit;
					using (var dest = File.Create(tempLifetimeDestFile))
					{
						// fileBit from the download is handed back to PutLifetimeDatabase for the
						// same file.
						fileBit = repo.FetchTrackedLifetimeDatabase(payload, dest, locker, new Telemetry());
					}

					using (var command = new SQLiteCommand("ATTACH ? as LIFETIME", blockMappingDb))
					{
						command.Parameters.Add
						(
							new SQLiteParameter(DbType.String)
							{ Value = tempLifetimeDestFile }
						);
						command.ExecuteNonQuery();
					}

					int cnt = 0;
					// Only rows of this RDF whose current offset appears as an original offset in
					// blockMappings change. Example: a mapping of 9000 to 100 turns a row at 9000
					// into 100. A row at 5000, or a row of another RDF at 9000, stays as it is.
					using (var cmd = new SQLiteCommand("UPDATE LIFETIME.BlockLifetime " +
										 "SET RawDataFileOffset = (SELECT main.blockMappings.updatedRawDataFileOffset" +
										 "                          FROM main.blockMappings" +
										 "                          WHERE originalRawDataFileOffset = LIFETIME.BlockLifetime.RawDataFileOffset) " +
										 "WHERE RawDataFileId = @A AND " +
										 "       EXISTS (SELECT main.blockMappings.updatedRawDataFileOffset" +
										 "                          FROM main.blockMappings" +
										 "                          WHERE originalRawDataFileOffset = LIFETIME.BlockLifetime.RawDataFileOffset)"
										 , blockMappingDb))
					{
						cmd.Parameters.Add("@A", DbType.Int32);
						cmd.Parameters["@A"].Value = rawDataFileId;
						cnt = cmd.ExecuteNonQuery();
						logger.Trace(this, MethodBase.GetCurrentMethod(), "Updated " + cnt.ToString(CultureInfo.InvariantCulture) + " records.");
					}

					using (var command = new SQLiteCommand("DETACH LIFETIME", blockMappingDb))
					{
						command.ExecuteNonQuery();
					}

					// A lifetime database with no changed rows is not uploaded again.
					if (cnt == 0)
					{
						logger.Trace(this, MethodBase.GetCurrentMethod(), "No blocks updated in lifetime, thus, skipping upload");
						continue;
					}

					using (var stream = new CompatibleFileStream(tempLifetimeDestFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, FileOp.FileAttrib.Temporary, logger))
					{
						repo.PutLifetimeDatabase(payload, stream, false, locker, fileBit, new Telemetry());
					}
				}
			}
			catch (Exception ex) when (!(ex is OperationCanceledException)) //let it propagate
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred updating blocks affected by rdf optimization from all backup folders", ex);
				throw new Exception("ALTERR_RDFOPT_003", ex);
			}
		}

		//Scans the database to find any free space areas that are being counted which are not accounted for in the lifetimes.
		//Reclaims the blocks listed in the lifetimes and returns the unaccounted for areas
		// A key-value pair A/B where the chunk of space of size B starting from A but ending before the end of the RDF is free - but is not accounted for in the lifetime dbs.
		private SortedDictionary<long, long> ScanFsdbForUnaccountedForAreas(FreeSpaceDatabase fsdb, long threshold)
		{
			// Finds space that is marked used but belongs to no known block. Inside a transaction,
			// each block with a known length is marked free, so whatever stays used above the
			// threshold is a gap between free chunks. Each chunk is compared with the start of the
			// chunk visited before it, and the gap between this chunk's end and that start is
			// recorded as offset to length.
			logger.Trace(this, MethodBase.GetCurrentMethod(), "scanning fsdb for unaccounted for areas");
			logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("threshold {0}", threshold));

			Progress(RdfOptimizationEventArgs.OperationType.Generating, 0, 0, rawDataFilesRemaining: rdfIds.Count, currentRDF: rdfId, message: "Scanning for leaked areas");
			SortedDictionary<long, long> result = new SortedDictionary<long, long>();
			logger.Trace(this, MethodBase.GetCurrentMethod(), "starting fsdb transaction");
			fsdb.BeginTransaction(); //changes made during the scan are rolled back at the end
			Stopwatch sw = Stopwatch.StartNew();
			long lastProgress = 0;
			try
			{
				long total;
				using (SQLiteCommand cmd = new SQLiteCommand("select count(*) from `blocks`", optimizationDb))
					total = (long)cmd.ExecuteScalar();

				long processed = 0;
				logger.Trace(this, MethodBase.GetCurrentMethod(), "reclaiming the space for all blocks in the fsdb");
				using (SQLiteCommand cmd = new SQLiteCommand("select `offset`, `length` from `blocks` where `length` is not NULL order by `offset`", optimizationDb))
				using (SQLiteDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleResult))
				{
					while (reader.Read())
					{

						// This reclaim marks the block free in this transaction only, and it
						// includes blocks below the current threshold.
						fsdb.Reclaim(reader.GetInt64(0), reader.GetInt32(1));
						processed++;

						long timeStamp = sw.ElapsedTicks;
						if (lastProgress == 0 || timeStamp - lastProgress > ProgressPeriod)
						{
							lastProgress = timeStamp;
							Progress(RdfOptimizationEventArgs.OperationType.Generating, processed, total, rawDataFilesRemaining: rdfIds.Count, currentRDF: rdfId, message: "Scanning for leaked areas");
						}
						CheckAbort();
					}
				}
				logger.Trace(this, MethodBase.GetCurrentMethod(), "reclamation complete. Any areas above the threshold which are still marked as free are unaccounted for");

				// -1 means no chunk has been seen yet, so the first chunk only sets the boundary.
				long unaccountedForAreaBoundary = -1;
				foreach (var freespaceChunk in fsdb.GetAllFreeSpaceChunks(false))
				{
					long freespaceAreaOffset = freespaceChunk.ChunkOffset;
					long freespaceAreaLength = freespaceChunk.ChunkLength;

					// A chunk that straddles the threshold is clipped to start at it. Example:
					// threshold 1000 and a chunk at 500 of length 700 give offset 1000, length
					// 200.
					if (freespaceAreaOffset < threshold)
					{
						long diff = threshold - freespaceAreaOffset;
						freespaceAreaOffset += diff;
						freespaceAreaLength -= diff;
					}

					// Example with threshold 1000 and chunks visited at 5000 (length 3000), 2000
					// (length 2500) and 500 (length 700). The second chunk records 4500 with
					// length 500. The third, clipped to end at 1200, records 1200 with length 800,
					// and the walk stops. Space above the end of the first chunk is never
					// recorded.
					if (unaccountedForAreaBoundary != -1)
					{
						result.Add(freespaceAreaOffset + freespaceAreaLength, unaccountedForAreaBoundary - freespaceAreaOffset - freespaceAreaLength);
						logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Unaccounted for area found: {0}, {1}", freespaceAreaOffset + freespaceAreaLength, unaccountedForAreaBoundary - freespaceAreaOffset - freespaceAreaLength));
					}

					//regardless of if this is an unaccounted for area or not, update the boundary
					unaccountedForAreaBoundary = freespaceAreaOffset;

					// Once a chunk reaches down to the threshold, lower chunks are not examined.
					if (unaccountedForAreaBoundary <= threshold)
						break;
					CheckAbort();
				}

				// If the walk ended on a chunk starting above the threshold, the space from the
				// threshold up to that chunk is also unaccounted for. Example: threshold 1000 and
				// a last chunk at 3000 add 1000 with length 2000.
				if (unaccountedForAreaBoundary > threshold) //left to right
				{
					result.Add(threshold, unaccountedForAreaBoundary - threshold);
					logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Unaccounted for area found: {0}, {1}", threshold, unaccountedForAreaBoundary - threshold));
				}

				logger.Trace(this, MethodBase.GetCurrentMethod(), "scan for unaccounted for areas complete");
			}
			finally
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "rolling back fsdb transaction");
				fsdb.RollbackTransaction(); //the changes are only needed for the scan
				logger.Trace(this, MethodBase.GetCurrentMethod(), "fsdb transaction rolled back");
			}
			return result;
		}

		//Moves the threshold past the last block with a corrupt header and returns the offset of the first block at or after it,
		// or the file size if there is no such block.
		private long UpdateThresholdAndCheckForCorruptHeaders(long threshold, long fileSize)
		{
			// Starts just after the last block with a NULL length, or at the given threshold if
			// there is none, and returns the first block offset at or after that point. Example:
			// blocks at 1000, 2000 (NULL) and 3000 with threshold 500 give 2001, then 3000;
			// without the NULL block the result is 1000. If no block follows, fileSize is
			// returned, and the dry run then drops every block.
			long updatedThreshold;
			using (SQLiteCommand cmd = new SQLiteCommand("select `offset` from `blocks` where `length` is NULL order by `offset` desc limit 1", optimizationDb))
			using (SQLiteDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleResult))
			{
				if (reader.Read())
				{
					updatedThreshold = reader.GetInt64(0) + 1;
					logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("last corrupt block in the file is at offset {0}", updatedThreshold - 1));
				}
				else
				{
					updatedThreshold = threshold;
					logger.Trace(this, MethodBase.GetCurrentMethod(), "no corrupt blocks found");
				}
			}

			logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("current threshold: {0}", threshold));
			logger.Trace(this, MethodBase.GetCurrentMethod(), "finding first block after the threshold");
			using (SQLiteCommand cmd = new SQLiteCommand("select `offset` from `blocks` where `offset` >= @A order by `offset` limit 1", optimizationDb))
			{
				cmd.Parameters.Add("@A", DbType.Int64);
				cmd.Parameters["@A"].Value = updatedThreshold;
				using (SQLiteDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleResult))
				{
					if (reader.Read())
					{
						long ret = reader.GetInt64(0);
						logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("next valid block after threshold is at offset {0}", ret));
						return ret;
					}
					else
					{
						logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("no valid blocks found after threshold. Setting threshold to filesize: {0}", fileSize));
						return fileSize;
					}
				}
			}
		}

		//Determines the block lengths in the rdf file for any blocks whose mapping has changed in the lifetimes
		//Populates the lengths in the optimizationDb
		private void ReadBlockLengths(RawDataFile rdf)
		{
			// Runs in one transaction over every offset in blocks. The stored length is the
			// treated length from GetBlockTreatedLength plus RawDataFileHeaderLength.
			logger.Trace(this, MethodBase.GetCurrentMethod(), "reading block lengths from RDF");
			using (SQLiteTransaction transaction = optimizationDb.BeginTransaction())
			{
				long total, processed = 0;
				using (SQLiteCommand cmd = new SQLiteCommand("select count(*) from `blocks`", optimizationDb))
					total = (long)cmd.ExecuteScalar();

				Progress(RdfOptimizationEventArgs.OperationType.Generating, processed, total, rawDataFilesRemaining: rdfIds.Count, currentRDF: rdfId, message: "Getting block sizes");

				Stopwatch sw = Stopwatch.StartNew();
				long lastProgress = 0;

				using (SQLiteCommand cmd = new SQLiteCommand("select `offset` from `blocks` order by `offset`", optimizationDb))
				using (SQLiteCommand cmdUpdt = new SQLiteCommand("update `blocks` set `length` = @B where `offset` = @A", optimizationDb))
				using (SQLiteDataReader srdr = cmd.ExecuteReader(CommandBehavior.SingleResult))
				{
					cmdUpdt.Parameters.Add("@A", DbType.Int64);
					cmdUpdt.Parameters.Add("@B", DbType.Int32);
					cmdUpdt.Prepare();
					SQLiteParameter paramOffset = cmdUpdt.Parameters["@A"];
					SQLiteParameter paramLength = cmdUpdt.Parameters["@B"];

					while (srdr.Read())
					{
						long blockOffset = srdr.GetInt64(0);
						int? blockLength = null;
						try
						{
							// Any exception while reading a header leaves blockLength null.
							blockLength = rdf.GetBlockTreatedLength(blockOffset);
						}

						catch
						{
							//i.e. corrupt blocks
							logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("block with corrupt header found at offset {0}", blockOffset));
						}

						// Adding to a null int? yields null, so a block whose header failed is
						// stored with a NULL length, which
						// UpdateThresholdAndCheckForCorruptHeaders looks for.
						paramLength.Value = blockLength + (int)Lannoto.Contracts.Deduplication.Utils.RDFUtilities.RawDataFileHeaderLength;
						paramOffset.Value = blockOffset;
						cmdUpdt.ExecuteNonQuery();
						CheckAbort();
						processed++;

						long timeStamp = sw.ElapsedTicks;
						if (lastProgress == 0 || timeStamp - lastProgress > ProgressPeriod)
						{
							lastProgress = timeStamp;
							Progress(RdfOptimizationEventArgs.OperationType.Generating, processed, total, rawDataFilesRemaining: rdfIds.Count, currentRDF: rdfId, message: "Getting block sizes");
						}
					}
				}
				transaction.Commit();
			}
			Progress(RdfOptimizationEventArgs.OperationType.Generating, 1, 1, rawDataFilesRemaining: rdfIds.Count, currentRDF: rdfId, message: "Getting block sizes");
			logger.Trace(this, MethodBase.GetCurrentMethod(), "all block lengths read");
		}

		//Finds all block offsets of blocks within lifetimes that match the rawDataFileId
		private void ScanLifetimesForBlockOffsets(int rawDataFileId, long thresholdOffset = 0)
		{
			// rawDataFileId must be at least 1 and thresholdOffset must not be negative. Each
			// tracked lifetime database is downloaded into lifetimeDB.altdb and attached to
			// optimizationDb, so its rows are copied into blocks with one statement. Errors other
			// than cancellation become ALTERR_RDFOPT_010, with the cause as the inner exception.
			logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("scanning lifetimes for block offsets in RDF {0} at or above threshold {1}", rawDataFileId, thresholdOffset));
			if (rawDataFileId < 1)
				throw new ArgumentOutOfRangeException("rawDataFileId");
			if (thresholdOffset < 0)
				throw new ArgumentOutOfRangeException("thresholdOffset");

			try
			{
				// Counted from a separate read of the tracking file and used only in the "n of
				// total" progress text.
				var total = trackingFile.UpdateAndReadAll().Where(x => x.Category == Categories.LifetimeDb).Count();
				int processed = 0;
				string tempLifetimeDestFile = Path.Combine(tempFolder, "lifetimeDB.altdb");
				foreach (Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.EntityIdentifier entity in trackingFile.UpdateAndReadAll().Where(x => x.Category == Categories.LifetimeDb).Select(x => ((Stores.RecordBased.VmIdPayload)x.Payload).Entity))
				{
					processed++;
					Progress(RdfOptimizationEventArgs.OperationType.Generating, processed - 1, total, rawDataFilesRemaining: rdfIds.Count, currentRDF: rdfId, message: "Scanning lifetime " + String.Format("{0} of {1}", processed, total));
					string fullPath = repo.SelectedRealmPathProvider.GetLifetimeDbPath(entity);
					logger.Trace(this, MethodBase.GetCurrentMethod(), "processing " + fullPath);
					logger.Trace(this, MethodBase.GetCurrentMethod(), "finding lock");
					var locker = locks.FirstOrDefault(x => String.Equals(fullPath, x.FilePath));
					if (locker == null)
						throw new InvalidOperationException("could not find associated lock for file: " + fullPath);
					
					CheckAbort();
					logger.Trace(this, MethodBase.GetCurrentMethod(), "retrieving file");
					using (var lifetimeDestStream = File.Create(tempLifetimeDestFile))
						repo.FetchTrackedLifetimeDatabase(entity, lifetimeDestStream, locker, new Telemetry());
					
					CheckAbort();
					logger.Trace(this, MethodBase.GetCurrentMethod(), "attaching db");
					using (var command = new SQLiteCommand("ATTACH ? as LIFETIME", optimizationDb))
					{
						command.Parameters.Add
						(
							new SQLiteParameter(DbType.String)
							{ Value = tempLifetimeDestFile }
						);
						command.ExecuteNonQuery();
					}
					try
					{
						logger.Trace(this, MethodBase.GetCurrentMethod(), "querying db");
						// With offset as the primary key, insert or ignore keeps one row per
						// offset when several lifetime databases reference the same block.
						using (var command = new SQLiteCommand("insert or ignore into main.blocks (`offset`) select `RawDataFileOffset` from LIFETIME.BlockLifetime where `RawDataFileId` = @A and `RawDataFileOffset` >= @B", optimizationDb))
						{
							command.Parameters.Add("@A", DbType.Int32);
							command.Parameters.Add("@B", DbType.Int64);
							command.Parameters["@A"].Value = rawDataFileId;
							command.Parameters["@B"].Value = thresholdOffset;
							int addCnt = command.ExecuteNonQuery();
							logger.Trace(this, MethodBase.GetCurrentMethod(), "Found " + addCnt.ToString(CultureInfo.InvariantCulture) + " blocks");
						}
					}
					finally
					{
						//always detach before exiting function
						logger.Trace(this, MethodBase.GetCurrentMethod(), "detaching db");
						// Detaching in finally frees the LIFETIME alias for the next iteration,
						// which attaches a new copy under the same name; SQLite rejects an alias
						// that is already in use.
						using (var command = new SQLiteCommand("DETACH LIFETIME", optimizationDb))
						{
							command.ExecuteNonQuery();
						}
					}
					logger.Trace(this, MethodBase.GetCurrentMethod(), "lifetime scanned");
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while compiling list of blocks", ex);
				throw new Exception("ALTERR_RDFOPT_010", ex);
			}
		}


		//Unlocks all locks and closes any streams in this object.
		//Should be used from Dispose or from the main thread (i.e. because it is guaranteed that no other thread will be
		// using these fields at the same time)
		private void UnlockEverything(bool disposing)
		{
			// Releases the dedup service first, then both temporary connections, each lock in
			// locks, and finally the tracking file. Each field is set to null once released, so a
			// second call skips what is already gone. With disposing false, errors from stopping
			// the service or unlocking the tracking file are rethrown; with true they are traced
			// and swallowed.
			if (dedupService != null)
			{
				try
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Stopping dedup service");
					((IDedupServiceBasic)dedupService).Stop();
					dedupService = null;
				}
				catch (Exception ex)
				{
					//Swallowing errors while already disposing is normal. This allows user code to continue functioning without
					// causing more very minor errors. It also gives the calling object the opportunity to continue 
					// using the dispose pattern properly. In all other cases the exception will be reported but the unlocking
					// process will continue.
					if (disposing)
						logger.Trace(this, MethodBase.GetCurrentMethod(), "Swallowing error while stopping dedup service", ex);
					else
						throw;
				}
			}

			if (optimizationDb != null)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Closing optimization DB");
				optimizationDb.Dispose();
				optimizationDb = null;
			}
			if (blockMappingDb != null)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Closing block mapping DB");
				blockMappingDb.Dispose();
				blockMappingDb = null;
			}

			if (locks != null)
			{
				foreach (var rec in locks)
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Unlocking: " + rec.FilePath);
					rec.Dispose();
				}
				locks.Clear();
				locks = null;
			}
			if (trackingFile != null)
			{
				try
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Unlocking tracking file: " + trackingFile.TrackingFile.Path);
					trackingFile.Unlock();
					trackingFile = null;
				}
				catch (Exception ex)
				{
					//Swallowing errors while already disposing is normal. This allows user code to continue functioning without
					// causing more very minor errors. It also gives the calling object the opportunity to continue 
					// using the dispose pattern properly. In all other cases the exception will be reported but the unlocking
					// process will continue.
					if (disposing)
						logger.Trace(this, MethodBase.GetCurrentMethod(), "Swallowing error while unlocking tracking file", ex);
					else
						throw;
				}
			}
		}

		//Dispose unmanaged and managed resources
		public void Dispose()
		{
			// The disposed flag makes repeated calls do nothing. The repair lock, taken first in
			// LockEverything, is released after every other lock, and an error while releasing it
			// is traced and swallowed.
			if (disposed)
				return;

			disposed = true;

			//first unlock everything needed
			UnlockEverything(true);

			if (repairLock != null)
			{
				try
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Unlocking repair lock file: " + repairLock.FilePath);
					repairLock.Unlock();
					repairLock = null;
				}
				catch (Exception ex)
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Swallowing error while unlocking repair lock file", ex);
				}
			}

			logger.Trace(this, MethodBase.GetCurrentMethod(), "Dispose Complete");
		}


		//Progress reports any problems with the current operation and causes any subscribed object to 
		// receive an event about it.
		private void Progress(RdfOptimizationEventArgs.OperationType operation, long processedUnits = 0, long totalUnits = 0, int rawDataFilesRemaining = 0, int currentRDF = 0, long rdfSize = 0, string message = null)
		{
			// Every call raises ProgressEvent; only the trace line is throttled. The handler is
			// copied to a local before the null check, so an unsubscribe in between cannot cause a
			// null invocation. Any exception from a subscriber is swallowed, so reporting never
			// stops the optimization.
			RdfOptimizationEventArgs progress = new RdfOptimizationEventArgs(operation, processedUnits, totalUnits, rawDataFilesRemaining, currentRDF, rdfSize, message);

			//report progress... 
			Stopwatch stopWatch = st ?? (st = Stopwatch.StartNew());
			// st is created on the first call. prevLogTime is still 0 then, so the first report
			// always reaches the trace log.
			long timeStamp = stopWatch.ElapsedTicks;
			if (prevLogTime == 0 || timeStamp - prevLogTime > ProgressLogFilePeriod)
			{
				prevLogTime = timeStamp;
				logger.Trace(this, MethodBase.GetCurrentMethod(), "PROGRESS: " + progress.ProgressString);
			}

			//...but report progress even when exception occurs
			try
			{
				var progressEvent = ProgressEvent;
				//...and in case we lost an instance we don't care
				progressEvent?.Invoke(this, progress);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Retries RDFs in order
		/// </summary>
		/// <returns>How much total space was reclaimed by optimizing all RDFs. If nothing was freed up during any optimization pass, 0 is returned.</returns>
		public long PerformOptimizationPass()
		{
			// Walks the ranked list in turn. A file that gave back space and still exists stays in
			// the list and is visited again; a file that freed nothing or was deleted is removed.
			// The loop ends when the list is empty. Example: list [4, 7]. RDF 4 frees 300 and
			// stays, RDF 7 frees 0 and is removed, and the index wraps to 0. RDF 4 then frees 0
			// and is removed, and 300 is returned.
			try
			{
				//Report progress to track current phase
				Progress(RdfOptimizationEventArgs.OperationType.Scheduling);

				//Choose a suitable RDF/s for optimization
				rdfIds = ChooseRdf();

				//Reset total size reclaimed
				long totalSizeReclaimed = 0;

				logger.Trace(this, MethodBase.GetCurrentMethod(), "list of RDFs to be processed");
				foreach (int entry in rdfIds)
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("RDF {0}", entry));
				}

				// idx points at the next file to process. A removal keeps idx, so the following
				// entry slides into place, and the wrap check below resets idx to 0 once it passes
				// the end.
				int idx = 0;
				while (rdfIds.Count > 0)
				{
					//Take rdf id...
					rdfId = rdfIds[idx];

					logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Optimizing RDF {0}", rdfId));

					//Report progress to track current phase
					Progress(RdfOptimizationEventArgs.OperationType.Generating, currentRDF: rdfId, message: "preparing...");

					bool deleteRdf;
					//Perform optimization dry run and populate instructionlist in sqlite db
					var expectedSpaceFreeAfterOptimization = OptimizeDryRun(rdfId, out deleteRdf);

					logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Dry run resulted in {0} bytes of space reclaimed", expectedSpaceFreeAfterOptimization));

					if (deleteRdf || expectedSpaceFreeAfterOptimization > 0)
					{
						// For a file that will be deleted, the dry run reports its whole length,
						// which is added here too. ClearRealmDataAndKillList is called with the
						// RDF id before any instruction runs.
						totalSizeReclaimed += expectedSpaceFreeAfterOptimization;
						//Set realm to rebuild mode
						logger.Trace(this, MethodBase.GetCurrentMethod(), "Setting realm to rebuild mode.");
						((IDedupServiceBasic)dedupService).ClearRealmDataAndKillList(rdfId);
						//Perform operations
						logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("executing instruction list for RDF {0}", rdfId));

						long rdfSize;
						long rdfUsage;

						// Runs the plan that the dry run just left in optimizationDb; no other dry
						// run may happen in between.
						ExecuteInstructionList(rdfId, out rdfSize, out rdfUsage);
						logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("RDF stats after executing instruction list: Size={0}, Used Space={1}", rdfSize, rdfUsage));
						Progress(RdfOptimizationEventArgs.OperationType.Completed, totalSizeReclaimed, totalSizeReclaimed, rawDataFilesRemaining: rdfIds.Count, currentRDF: rdfId, rdfSize: rdfSize);
						//Remove rdf from list if no further optimisation will be possible
						// this includes optimization across backups as we need to get optimal freespace db 
						// before we start optimization, basically we package optimization passes in runs
						if (deleteRdf)
						{
							// Have to remove the RDF from the list because it was deleted and reuploaded,
							//  meaning it cannot be optimised further this run
							logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("RDF {0} optimization complete. RDF was deleted", rdfId));
							rdfIds.RemoveAt(idx);
						}
						else
						{
							// Not removed since it was optimized in place and may require further optimization
							idx++;
							logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("RDF {0} optimization complete", rdfId));
						}
					}
					else
					{

						logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("nothing was freed up from RDF {0}. removing from list", rdfId));
						rdfIds.RemoveAt(idx);
					}

					if (idx >= rdfIds.Count)
					{
						idx = 0;
					}
				}

				logger.Trace(this, MethodBase.GetCurrentMethod(), "Nothing left to be reclaimed. All RDFs are optimal(ish)");
				return totalSizeReclaimed;
			}
			finally
			{
				// The realm's file listing is logged whether the pass finished, failed or was
				// aborted.
				LogFileList();
			}
		}
	}
}
