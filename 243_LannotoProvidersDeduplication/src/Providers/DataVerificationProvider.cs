/*
 * Checks stored deduplicated data blocks against their raw data files, and keeps a blacklist
 * database of bad blocks together with the virtual machines that reference them. AnalyzeRdfBlocks
 * locks the tracking file and the free-space and lifetime databases. It builds per-file work lists
 * of blocks from the lifetimes, checks each block, untracks the bad ones from the dedup service
 * and uploads an updated blacklist. The other public methods read or edit the same blacklist,
 * which is kept as a local copy named BLDB.altdb in the temp folder. That copy is paired with
 * BlacklistChecksum: the copy exists exactly when the checksum is set. PrepareRepoProvider must
 * run before any repository access, because it picks the realm whose files are used.
 */
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Deduplication.Utils;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using static Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.DataVerificationEventArgs;
using Locker = Lannoto.Providers.Deduplication.Stores.Databases.TrackingFile.Locker;
using Lannoto.Providers.Deduplication.Stores.RecordBased;

namespace Lannoto.Providers.Deduplication.Providers {
	public class DataVerificationProvider : IDataVerificationProvider {
		/// <summary>
		/// Temp work list for one raw data file; D3 pads the id to at least three digits, so id 7
		/// gives DV007.altdb and id 1234 gives DV1234.altdb.
		/// </summary>
		public const string DataVerificationDbFilenamePattern = "DV{0:D3}.altdb";

		/// <summary>
		/// OperationContext receives this delegate's value when it is built, so handlers added
		/// during an analysis are not called for that run.
		/// </summary>
		public event EventHandler<DataVerificationEventArgs> ProgressEvent;

		private readonly IDedupService dedupService;
		private readonly IConfigurationProvider config;
		private readonly string tempFolder;
		private readonly ILogProvider logger;
		/// <summary>
		/// Factory for a backup history manager, called with a realm path, a temp folder, the
		/// backup data database file name and a logger. May be null, in which case affected VM
		/// details are not filled in.
		/// </summary>
		private readonly Func<string, string, string, ILogProvider, IBackupHistoryManager> getBackupHistoryManager;
		private readonly IBackupPathProviderV7 backupPathProvider;

		/// <summary>
		/// Reused while callers keep passing the same realm folder; replaced when the folder
		/// changes.
		/// </summary>
		private RepositoryProvider repo;
		/// <summary>
		/// Checksum of the local blacklist copy as last fetched or put; null means no local copy is
		/// expected.
		/// </summary>
		private byte[] blacklistChecksum;

		public DataVerificationProvider(
			IDedupService dedupService,
			IConfigurationProvider config,
			string tempFolder,
			ILogProvider logger,
			Func<string, string, string, ILogProvider, IBackupHistoryManager> getBackupHistoryManager,
			IBackupPathProviderV7 backupPathProvider)
		{
			this.dedupService = dedupService;
			this.config = config;
			this.logger = logger;
			this.tempFolder = tempFolder;
			this.getBackupHistoryManager = getBackupHistoryManager;
			this.backupPathProvider = backupPathProvider;

			logger.Trace(this, MethodBase.GetCurrentMethod(), "TempFolder=" + tempFolder);
		}

		/// <summary>
		/// Set from repository fetch and put results; the setter rejects null and any length other
		/// than 16 bytes, while Reset clears it directly.
		/// </summary>
		public byte[] BlacklistChecksum {
			get { return this.blacklistChecksum; }
			set {
				if ((value == null) || (value.Length != 16)) {
					throw new ArgumentException("Invalid checksum", "BlacklistChecksum");
				}
				
				this.blacklistChecksum = value;
			}
		}

		private void PrepareRepoProvider(string realmFolder) {
			// Realm paths are compared ignoring case, so "D:\Realm" and "d:\realm" reuse the same
			// provider.
			if (repo == null || !repo.SelectedRealmPathProvider.RealmBasePath.Equals(realmFolder, StringComparison.OrdinalIgnoreCase)) {
				repo = new RepositoryProvider(config, tempFolder, logger);
				repo.OpenRealmFolder(realmFolder);
			}
		}

		/// <summary>
		/// Ensures a local blacklist copy exists and returns its path. A local file with a checksum
		/// is reused as is. A missing file with no checksum is fetched or created through the
		/// repository, which also supplies the checksum. Any other pairing throws. Because Reset
		/// clears only the checksum, a later fetch succeeds only once BLDB.altdb is gone from the
		/// temp folder. Every failure, including those two checks, is rethrown as
		/// ALTERR_DATAVERIFY_007.
		/// </summary>
		private string FetchOrCreateBlackListDatabase() {
			try {
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Fetching blacklist");

				var dbUncompressedPath = Paths.Combine(tempFolder, "BLDB.altdb");

				if (FileOp.Exists(dbUncompressedPath)) {
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Blacklist found in temp folder: " + dbUncompressedPath);

					if (this.BlacklistChecksum == null) {
						throw new InvalidOperationException("Blacklist DB exists but checksum is null");
					}
				} else {
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Blacklist not found in temp folder: " + dbUncompressedPath);

					if (this.BlacklistChecksum != null) {
						throw new InvalidOperationException("Blacklist DB does not exist but checksum is not null");
					}

					this.BlacklistChecksum = repo.FetchOrCreateBlackListDatabase(FileMode.OpenOrCreate);
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Got blacklist database");
				}

				return dbUncompressedPath;

			} catch (Exception e) {
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occured while getting the black list", e);
				throw new Exception("ALTERR_DATAVERIFY_007", e);
			}
			
		}

		/// <summary>
		/// Runs one full verification and returns the number of bad blocks found; that count can
		/// exceed the number later written to the blacklist.
		/// </summary>
		public int AnalyzeRdfBlocks(AnalyzeRdfParameters parameters, IControlEvents controlEvents, out DataVerificationResume resumeInfo) {
			logger.Trace(this, MethodBase.GetCurrentMethod(), parameters, "Analyzing; TempFolder=" + tempFolder);

			// Created first so the out parameter is set even if an exception escapes; VerifyRdfs
			// updates its raw data file id and offset as it goes, so a caller can resume from
			// there.
			resumeInfo = new DataVerificationResume(1, 0, DateTime.UtcNow);

			PrepareRepoProvider(parameters.RealmFolder);

			// The tracking file lock is held until the method returns, across locking, merging,
			// verifying and the blacklist upload.
			using var trackingFileLocker = repo.LockAndOpenTrackingFile(FileMode.Open, FileAccess.ReadWrite);
			var allRecords = trackingFileLocker.UpdateAndReadAll().ToArray();
			// Analysis refuses to start if any tracked entity is not a virtual machine. The
			// lifetime filter and FetchLifetimeDatabase later cast every lifetime entity to
			// VirtualMachineIdentifier.
			if (allRecords.Count(rec => rec.Payload is Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload ep && ep.Entity.EntityType != EntityIdentifier.EntityTypes.VirtualMachine) > 0) {
				throw new NotSupportedException("Only Entity of type VirtualMachineIdentifier is supported");
			}

			IList<BlockBlack> badBlocks;
			using (var operationContext = new OperationContext(repo, logger, controlEvents, ProgressEvent)) {
				//Lock the RDFs
				var freespaceRecords = allRecords.Where(rec => rec.Category == Categories.FreeSpaceDb);
				logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Locking {0} free space DBs and corresponding RDFs", freespaceRecords.Count()));
				operationContext.LockFiles(freespaceRecords);

				//Lock the lifetimes
				var lifetimeRecords = allRecords.Where(rec => rec.Category == Categories.LifetimeDb);
				if (parameters.VmSelectors != null) {
					lifetimeRecords = lifetimeRecords.Where(rec => {
						var entity = ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)rec.Payload).Entity;
						var vmPayload = (VirtualMachineIdentifier) entity;
						// A record is kept if any selector matches it. AllCustomers matches any
						// customer, and a null cluster or VM id matches any value. Strings are
						// compared ignoring case. Example: {AllCustomers, "c1", null} keeps every
						// VM in cluster "c1".
						return parameters.VmSelectors.Any(param =>
							(param.CustomerId == VmSelector.AllCustomers || string.Equals(param.CustomerId, vmPayload.CustomerId, StringComparison.OrdinalIgnoreCase)) &&
							(param.ClusterId == null || string.Equals(param.ClusterId, vmPayload.ClusterId, StringComparison.OrdinalIgnoreCase)) &&
							(param.VmId == null || string.Equals(param.VmId, vmPayload.VmId, StringComparison.OrdinalIgnoreCase))
						);
					});
				}
				logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Locking {0} lifetime DBs", lifetimeRecords.Count()));
				operationContext.LockFiles(lifetimeRecords);

				var lifetimeRecordsList = lifetimeRecords.ToList();
				// Run after the lifetime locks are taken, because it is given the list of lockers
				// currently held.
				operationContext.MakeSureLifetimesAreMerged(trackingFileLocker, lifetimeRecordsList);

				//Statistics
				var totalUniqueBlocks = operationContext.GatherRdfInfo(parameters);

				//Verify the RDFs
				var success = false;
				badBlocks = default(IList<BlockBlack>);
				Exception opException = null;
				try {
					var totalUniqueBlocksVerified = operationContext.VerifyRdfs(parameters, totalUniqueBlocks, resumeInfo, out badBlocks);
					success = true;

					if (totalUniqueBlocks != totalUniqueBlocksVerified) { //Should not happen, just a sanity check
						logger.Trace(this, MethodBase.GetCurrentMethod(), $"** WARNING **: Found {totalUniqueBlocks} blocks but verified {totalUniqueBlocksVerified}");
					}
				} catch (OperationCanceledException e) {
					opException = e;
					logger.Trace(this, MethodBase.GetCurrentMethod(), "The operation was aborted, untracking and uploading blacklist to save the work done");
					// A cancelled run is treated as a success for the finally block, so bad blocks
					// found before the abort are still untracked and blacklisted before the
					// cancellation is rethrown.
					success = true;
					throw;
				} catch (Exception e) {
					opException = e;
					throw;
				} finally {
					// Any other exception leaves success false, so a failed run changes neither
					// the blacklist nor the dedup service.
					if (success && badBlocks != null && badBlocks.Any()) {
						try {
							logger.Trace(this, MethodBase.GetCurrentMethod(), "Fetching, updating and putting blacklist");
							ProgressEvent?.Invoke(this, new DataVerificationEventArgs(OperationType.Untracking, 0, 0));
							// Makes sure the local copy and checksum exist before the upload
							// delegate edits that copy in place.
							FetchOrCreateBlackListDatabase();

							// The delegate runs inside the repository put, so it is given
							// putBlackList false further down and writes to the local copy
							// directly.
							this.BlacklistChecksum = repo.PutBlackListDatabase(
								() => UntrackAndUploadBlackList(parameters, badBlocks, operationContext, lifetimeRecords),
								this.BlacklistChecksum,
								config.DedupFileLockShortTimeout
							);

							logger.Trace(this, MethodBase.GetCurrentMethod(), "Blacklist updated in repository");
						} catch (Exception e) {
							// When the verification itself already failed or was cancelled, the
							// upload error is only logged, and the original exception is rethrown
							// wrapped.
							if (opException != null) {
								logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to upload blacklist", e);

								throw WrappedException.Wrap(opException);
							} else {
								logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to upload blacklist", e);

								throw;
							}
						}
					} else {
						logger.Trace(this, MethodBase.GetCurrentMethod(), "Blacklist was not modified");
					}
				}
				
				// Called explicitly so unlock failures propagate on the normal path; on
				// exceptions, Dispose unlocks and only logs failures.
				operationContext.Shutdown();

				return badBlocks?.Count ?? 0;
			}
		}

		/// <summary>
		/// Runs as the work delegate of PutBlackListDatabase: it untracks all bad blocks, writes
		/// them without entity details, then records which lifetime VMs reference the blocks that
		/// fit under the configured maximum.
		/// </summary>
		private void UntrackAndUploadBlackList(
			AnalyzeRdfParameters parameters,
			IList<BlockBlack> badBlocks,
			OperationContext operationContext,
			IEnumerable<Record> lifetimeRecords
		) {
			// Null entity details mean no affected entity rows are written here;
			// UpdateAffectedVMsFromLifetimeDbs adds them from the lifetimes instead.
			UntrackBlocks(badBlocks, null, false);

			//Only return the number of items that will be inserted and not more, because we don't want to
			//  keep on updating lifetimes with records which won't be inserted
			var blackListBlocksToInsert = FilterBlackListMaximumItems(badBlocks);
			operationContext.UpdateAffectedVMsFromLifetimeDbs(lifetimeRecords, blackListBlocksToInsert);
		}

		/// <summary>
		/// Public entry point that selects the realm and then uploads the blacklist itself, unlike
		/// the call made during analysis.
		/// </summary>
		public void UntrackBlocks(IList<BlockBlack> blackListBlocks, AffectedEntity entityDetails, string realmFolder) {
			PrepareRepoProvider(realmFolder);
			UntrackBlocks(blackListBlocks, entityDetails, true);
		}

		/// <summary>
		/// Both steps are tried even when the first fails. Their errors are collected in errors and
		/// passed together to LannotoAggregateException.Throw, so a dedup service failure does not
		/// stop the blacklist insert.
		/// </summary>
		private void UntrackBlocks(IList<BlockBlack> blackListBlocks, AffectedEntity entityDetails, bool putBlackList) {
			IList<Exception> errors = null;
			try {
				UntrackBlocksFromDedupService(blackListBlocks);
				SaveHashDbInDedupService();
			} catch (Exception e) {
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occured while Untracking Blocks from dedup service", e);
				LannotoAggregateException.Aggregate(ref errors, e);
			}
			try {
				InsertIntoBlackList(blackListBlocks, entityDetails, putBlackList);
			} catch (Exception e) {
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occured while updating blacklist db", e);
				LannotoAggregateException.Aggregate(ref errors, e);
			}

			LannotoAggregateException.Throw(errors);
		}

		public IList<BlockBlack> GetBlacklist(string realmFolder) {
			try
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Get blacklist");
				PrepareRepoProvider(realmFolder);
				using (var blacklistDatabase = new BlacklistDatabase(FetchOrCreateBlackListDatabase(), logger)) {
				    blacklistDatabase.Open(FileMode.Open);
				    // ToList reads the rows before the database is disposed at the end of the
				    // using block.
				    return blacklistDatabase.GetBlacklist().ToList();
                }
            }
			catch (Exception e)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occured while getting the black list", e);
				throw new Exception("ALTERR_DATAVERIFY_008", e);
			}

		}

		public IList<AffectedEntity> GetAffectedVms(string realmFolder) {
			using (logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Get affected vms")) {
				try {
					PrepareRepoProvider(realmFolder);
					using (var blacklistDatabase = new BlacklistDatabase(FetchOrCreateBlackListDatabase(), logger)) {
						blacklistDatabase.Open(FileMode.Open);
						var affectedVms = blacklistDatabase.GetAffectedEntities().ToList();
						// Filling in details never throws, so the list is returned even when
						// backup data cannot be read.
						UpdateAffectedVmDetailsFromBackupData(affectedVms, realmFolder);
						return affectedVms;
					}
				} catch (Exception e) {
					logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occured while getting the affected vm list", e);
					throw new Exception("ALTERR_DATAVERIFY_009", e);
				}
			}
		}

		/// <summary>
		/// Fills VM name, host name and host id from the newest backup history entry of each VM.
		/// Every failure is logged as a warning and leaves the remaining entries as they were.
		/// </summary>
		private void UpdateAffectedVmDetailsFromBackupData(IList<AffectedEntity> affectedVms, string realmFolder) {
			//get from backup data and update entity details
			try {
				if (affectedVms.Count == 0) {
					// Don't need to edit backupdata folder cos it will be empty
					return;
				}

				logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating Affected Vms Details from Backup Data");

				// Both the factory and the path provider are optional; without either one, the
				// entities keep only what the blacklist stored.
				if (getBackupHistoryManager == null || backupPathProvider == null) {
					logger.Trace(this, MethodBase.GetCurrentMethod(), $"No Backup history manager {getBackupHistoryManager != null} or path provider available {backupPathProvider != null}");
				} else {
					PrepareRepoProvider(realmFolder);
					var mappingRecords = GetMappingRecordsForVms();
					foreach (var vm in affectedVms) {
						var vmHistory = GetVmBackupDataLatestEntry(mappingRecords, vm);
						if (vmHistory == null) {
							logger.Trace(this, MethodBase.GetCurrentMethod(), $"Skipping backupdata details for VmId: {vm.VmId} ClusterId: {vm.ClusterId} as no history entry was found");
							continue;
						}

						vm.VmName = vmHistory.VirtualMachineName;
						vm.HostName = vmHistory.HostName;
						vm.HostId = vmHistory.HostID;
					}
				}
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating Affected Vms Details from Backup Data Complete");

			} catch (Exception e) {
				logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Unable to update affected Vm details from backup data", e);
			}
		}

		/// <summary>
		/// Reads the mapping records from the tracking file and keeps the newest one per cluster
		/// and VM pair. Example: records for (c1, v1) stamped T1 and T2, with T2 later, leave only
		/// T2. On error it returns an empty list, so every VM is then skipped.
		/// </summary>
		private IList<Stores.RecordBased.VmIdTimestampPayload> GetMappingRecordsForVms() {
			try {
				return repo.TrackingFile.ReadAll()
					.Where(rec => rec.Category == Categories.MappingDb)
					.Select(r => (Stores.RecordBased.VmIdTimestampPayload) r.Payload)
					.GroupBy(key => new { key.ClusterId, key.VmId },
						(key, group) => @group.OrderByDescending(z => z.Timestamp).First()
					)
					.ToList();
			} catch (Exception e) {
				logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Unable to get the latest mapping details for Vms", e);
				return new List<Stores.RecordBased.VmIdTimestampPayload>(0);
			}
		}

		private Lannoto.Vmb.SharedContracts.Data.BackupData.BackupHistory GetVmBackupDataLatestEntry(IList<Stores.RecordBased.VmIdTimestampPayload> mappingRecords, AffectedEntity vm) {
			try {
				// string.Equals here is ordinal and case-sensitive, unlike the selector matching
				// in AnalyzeRdfBlocks.
				var mappingRecord = mappingRecords.FirstOrDefault(rec => rec.VmId.Equals(vm.VmId)
				                                                         && rec.ClusterId.Equals(vm.ClusterId));

				if (mappingRecord == null) {
					logger.Trace(this, MethodBase.GetCurrentMethod(), $"Skipping backupdata details for VmId: {vm.VmId} ClusterId: {vm.ClusterId} as no mapping detail was found");
					return null;
				}

				// The backup data file's directory in the realm is used as the realm path given to
				// the history manager.
				var realmPath = Paths.GetDirectoryName(mappingRecord.GetFilePath(repo.SelectedRealmPathProvider, Categories.BackupData));
				// Each VM gets its own temp folder named after its VmId, emptied first so older
				// downloaded backup data is not reused.
				var tempVmBackupDataFolder = Paths.Combine(tempFolder, vm.VmId);
				if (FolderOp.Exists(tempVmBackupDataFolder)) {
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Removing: " + tempVmBackupDataFolder);
					FolderOp.Delete(tempVmBackupDataFolder);
				}
				FolderOp.Create(tempVmBackupDataFolder);

				var backupVmHistoryManager = getBackupHistoryManager(realmPath, tempVmBackupDataFolder, backupPathProvider.BackupDataDbFileName, logger);
				backupVmHistoryManager.GetOrCreateBackupData(System.Threading.CancellationToken.None);
				// Only the single newest history entry is requested; null when the VM has no
				// history.
				var latestBackupData = backupVmHistoryManager.GetLatestHistoryEntries(1).FirstOrDefault();
				FolderOp.Delete(tempVmBackupDataFolder);

				return latestBackupData;
			} catch (Exception e) {
				logger.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Unable to get the latest hisotpry entry details for VmId: {vm.VmId} ClusterId: {vm.ClusterId} ", e);
				return null;
			}
		}

		/// <summary>
		/// Records a known good copy for each listed block and clears affected entities, all inside
		/// one repository put. Failures are rethrown as ALTERR_DATAVERIFY_010.
		/// </summary>
		public void UpdateBlacklist(IEnumerable<BlockBlack> blocks, string realmFolder) {
			try
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Update black list");

                PrepareRepoProvider(realmFolder);
				var dbUncompressedPath = this.FetchOrCreateBlackListDatabase();

				logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting update of black blocks in backup location");
				this.BlacklistChecksum = repo.PutBlackListDatabase(
					() => UpdateBlacklistDoWork(blocks, dbUncompressedPath),
					this.BlacklistChecksum,
					config.DedupFileLockShortTimeout
				);

				logger.Trace(this, MethodBase.GetCurrentMethod(), "Update of black blocks done");
			}
			catch (Exception e)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occured while updating black blocks in blacklist db", e);
				throw new Exception("ALTERR_DATAVERIFY_010", e);
			}
		}

		/// <summary>
		/// All block updates and the RemoveAffectedEntities call share one transaction, so a
		/// failure on any block rolls back every change before the exception is rethrown.
		/// </summary>
		private void UpdateBlacklistDoWork(IEnumerable<BlockBlack> blocks, string dbUncompressedPath) {
			using (var blacklistDatabase = new BlacklistDatabase(dbUncompressedPath, logger)) {
				blacklistDatabase.Open(FileMode.Open);
				using (var unitOfWork = blacklistDatabase.StartTransaction()) {
					try {
						foreach (var block in blocks) {
							blacklistDatabase.UpdateBlacklist(block.PlaintextChecksum, block.GoodRawDataFileId, block.GoodRawDataFileOffset);
						}

						blacklistDatabase.RemoveAffectedEntities();

						unitOfWork.Commit();
					}
					catch (Exception e)
					{
						unitOfWork.Rollback();
						logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occured while updating black blocks in blacklist db. Rollback called.", e);
						throw;
					}
				}
			}
		}

		public int GetBlackBlockCount(string realmFolder) {
			try
			{
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Get black block count");
                PrepareRepoProvider(realmFolder);
				using (var blacklistDatabase = new BlacklistDatabase(FetchOrCreateBlackListDatabase(), logger)) {
					blacklistDatabase.Open(FileMode.Open);
					return blacklistDatabase.GetBlockCount();
				}
			}
			catch (Exception e)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occured while getting the black list count", e);
				throw new Exception("ALTERR_DATAVERIFY_004", e);
			}
		}

		/// <summary>
		/// Caps the insert list at the configured maximum by keeping the first items in list order.
		/// Example: a maximum of 1000 with 1500 bad blocks keeps the first 1000; a maximum of 0
		/// keeps none. The result is a lazy Take, so each caller's enumeration re-reads the source
		/// list.
		/// </summary>
		private IEnumerable<BlockBlack> FilterBlackListMaximumItems(IList<BlockBlack> blacklistItems) {
			var maxAllowedItems = config.DataVerificationMaxBlackBlocksAllowedInDatabase;
			logger.Trace(this, MethodBase.GetCurrentMethod(), $"Maximum allowed number of items to insert: {maxAllowedItems}");
			logger.Trace(this, MethodBase.GetCurrentMethod(), $"Number of items supplied to insert in black list: {blacklistItems.Count}");
			if (blacklistItems.Count > maxAllowedItems) {
				logger.TraceWarning(this, MethodBase.GetCurrentMethod(), $"INSERTING ONLY FIRST {maxAllowedItems} ITEMS IN BLACKLIST FROM {blacklistItems.Count}");
				return blacklistItems.Take(maxAllowedItems);
			}
			return blacklistItems;
		}

		/// <summary>
		/// Has no wrapping catch, so errors propagate as thrown. The put uses a fixed one-minute
		/// lock timeout rather than the configured short timeout.
		/// </summary>
		public void RemoveNonValidAffectedVMEntries(EntityIdentifier entity, DateTime keepUntil, string realmFolder) {
			logger.Trace(this, MethodBase.GetCurrentMethod(), "Cleaning up non-valid VM entries");

			PrepareRepoProvider(realmFolder);
			var dbUncompressedPath = this.FetchOrCreateBlackListDatabase();

			this.BlacklistChecksum = repo.PutBlackListDatabase(() => {
				using (var blacklistDatabase = new BlacklistDatabase(dbUncompressedPath, logger)) {
					blacklistDatabase.Open(FileMode.Open);
					blacklistDatabase.KeepAffectedEntityUntil(entity, keepUntil);
				}
			}, this.BlacklistChecksum, TimeSpan.FromMinutes(1));
		}

		/// <summary>
		/// Sends blocks to the dedup service in batches of 100, as three parallel lists of
		/// checksum, file id and offset. Example: 250 blocks give calls of 100, 100 and 50. An
		/// empty list makes no call.
		/// </summary>
		private void UntrackBlocksFromDedupService(IList<BlockBlack> blackListBlocks) {
			try {
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Untracking a total of: " + blackListBlocks.Count.ToString(CultureInfo.InvariantCulture) + " blocks from dedup service");
				var currentHashList = new List<byte[]>();
				var currentRdfIds = new List<ushort>();
				var currentRdfOffset = new List<long>();
				long totalUntrackedCount = 0;
				for (var index = 0; index < blackListBlocks.Count; index++) {
					currentHashList.Add(blackListBlocks[index].PlaintextChecksum);
					// checked makes a file id outside the ushort range 0 to 65535 throw
					// OverflowException. That surfaces as ALTERR_DATAVERIFY_003 after any earlier
					// batches were already untracked.
					currentRdfIds.Add(checked(((ushort) blackListBlocks[index].RawDataFileId)));
					currentRdfOffset.Add(blackListBlocks[index].RawDataFileOffset);

					if (currentHashList.Count == 100) {
						dedupService.UntrackBlocksExact(currentHashList, currentRdfIds, currentRdfOffset);
						totalUntrackedCount += currentHashList.Count;
						currentHashList.Clear();
						currentRdfIds.Clear();
						currentRdfOffset.Clear();
					}
				}
				// Flushes the last partial batch, which holds fewer than 100 blocks.
				if (currentHashList.Count > 0) {
					dedupService.UntrackBlocksExact(currentHashList, currentRdfIds, currentRdfOffset);
					totalUntrackedCount += currentHashList.Count;
				}

				logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Untracked {0} unused blocks from deduplication service", totalUntrackedCount));
			} catch (Exception e) {
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while removing unused blocks from deduplication service", e);
				throw new Exception("ALTERR_DATAVERIFY_003", e);
			}
		}

		/// <summary>
		/// Writes the field directly, because the property setter rejects null.
		/// </summary>
		public void Reset() {
			logger.Trace(this, MethodBase.GetCurrentMethod(), "Clearing blacklist checksum");
			this.blacklistChecksum = null;
		}

		/// <summary>
		/// Called after untracking so the dedup service stores its changed state.
		/// </summary>
		private void SaveHashDbInDedupService() {
			try {
				dedupService.SaveData();
			} catch (Exception e) {
				logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while saving data after untrackblocks from deduplication service", e);
				throw new Exception("ALTERR_DATAVERIFY_006", e);
			}
		}

		/// <summary>
		/// With putBlackList true, the edit is wrapped in its own repository put and the checksum
		/// is replaced. With false, the caller is already inside a put and only the local copy is
		/// edited.
		/// </summary>
		private void InsertIntoBlackList(IList<BlockBlack> blackListBlocks, AffectedEntity entityDetails, bool putBlackList) {
			try {
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating blacklist during non-verification");

				var dbUncompressedPath = this.FetchOrCreateBlackListDatabase();

				logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting Blacklist DB update in " + (putBlackList ? "backup location" : "temp folder"));
				if (putBlackList) {
					this.BlacklistChecksum = repo.PutBlackListDatabase(
						() => InsertIntoBlackListDoWork(blackListBlocks, entityDetails),
						this.BlacklistChecksum,
						config.DedupFileLockShortTimeout
					);
				} else {
					InsertIntoBlackListDoWork(blackListBlocks, entityDetails);
				}

				logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating blacklist during non-verification done");
			} catch (Exception e) {
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Exception occured while Updating blacklist during non-verification: ", e);
				throw new Exception("ALTERR_DATAVERIFY_005", e);
			}
		}

		/// <summary>
		/// Writes capped blocks into the local blacklist copy in one transaction. When entity
		/// details are given, every block gets one affected entity row per version. Example: 3
		/// blocks and 2 versions give 6 InsertAffectedEntity calls. Details with no versions are
		/// rejected before anything is opened.
		/// </summary>
		private void InsertIntoBlackListDoWork(IList<BlockBlack> blacklistItems, AffectedEntity entityDetails) {
			if (entityDetails != null) {
				if (entityDetails.Versions == null || entityDetails.Versions.Count == 0) {
					throw new ArgumentException("Versions");
				}
			}

			var dbUncompressedFileName = "BLDB.altdb";
			// Same local path that FetchOrCreateBlackListDatabase returns, so the copy prepared by
			// the caller is the one edited.
			var dbUncompressedPath = Paths.Combine(tempFolder, dbUncompressedFileName);
			// Progress is logged at most once a minute, starting one minute after the insert
			// begins.
			var stamp = DateTime.UtcNow + TimeSpan.FromMinutes(1);
			var cnt = 0;

			//Filter for the number of inserted items
			var blacklistItemsList = FilterBlackListMaximumItems(blacklistItems);

			using (var blacklistDatabase = new BlacklistDatabase(dbUncompressedPath, logger)) {
				blacklistDatabase.Open(FileMode.Open);
				using (var unitOfWork = blacklistDatabase.StartTransaction()) {
					try {
						foreach (var blackitem in blacklistItemsList) {
							blacklistDatabase.InsertOrIgnoreBlock(blackitem.RawDataFileId, blackitem.RawDataFileOffset, blackitem.PlaintextChecksum);
							if (entityDetails != null) {
								foreach (var version in entityDetails.Versions) {
									blacklistDatabase.InsertAffectedEntity(entityDetails.Entity, blackitem, version);
								}
							}

							cnt++;

							if (DateTime.UtcNow >= stamp) {
								logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Progress: Inserting {0} blocks.", cnt));
								stamp = DateTime.UtcNow + TimeSpan.FromMinutes(1);
							}
						}

						//Commit the data
						unitOfWork.Commit();
						logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Progress finished: Inserting {0} blocks.", cnt));
					}
					catch (Exception e)
					{
						logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Exception occured while updating blacklist after {0} blocks: ", cnt), e);
						unitOfWork.Rollback();
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Pairs a locked record with its locker and the checksum of the free-space database last
		/// fetched or put under that lock.
		/// </summary>
		private class LockedFile : ILocked, IDisposable {
			public readonly Record Record;
			public readonly FileLocker FileLocker;
			/// <summary>
			/// Set by FetchFreespaceDatabase, then passed to and replaced by PutFreespaceDatabase.
			/// </summary>
			public byte[] FileChecksum;

			public LockedFile(Record record, FileLocker fileLocker) {
				Record = record;
				FileLocker = fileLocker;
			}

			public void Unlock() {
				FileLocker.Unlock();
			}

			public void Dispose() {
				FileLocker.Dispose();
			}
		}

		/// <summary>
		/// Holds every file lock taken during one analysis, along with the abort signal and the
		/// progress handler. The fetch and put helpers find their lock with Single, so they need
		/// the record to have been locked through LockFiles exactly once.
		/// </summary>
		private class OperationContext : IDisposable {
			private readonly RepositoryProvider repo;
			private readonly ILogProvider logger;
			private readonly FileLockerPathProviderSeparateFolder pathMapper;
			private readonly IControlEvents controlEvents;
			private readonly EventHandler<DataVerificationEventArgs> progressEventHandler;
			private readonly List<LockedFile> fileLockers = new List<LockedFile>();

			public OperationContext(RepositoryProvider repo, ILogProvider logger, IControlEvents controlEvents, EventHandler<DataVerificationEventArgs> progressEventHandler) {
				this.repo = repo;
				this.logger = logger;
				this.controlEvents = controlEvents;
				this.progressEventHandler = progressEventHandler;
				pathMapper = new FileLockerPathProviderSeparateFolder(repo.SelectedRealmPathProvider.RealmBasePath, repo.TempFolder);
			}

			private void CheckAbort() {
				// A null controlEvents means the operation never aborts.
				if (controlEvents?.CurrentState == ControlEventArgs.State.Abort) {
					throw new OperationCanceledException();
				}
			}

			/// <summary>
			/// Maps a realm file to its path under the separate temp folder; the fetch helpers put
			/// their uncompressed copies in that path's directory.
			/// </summary>
			private string LocalPathOf(Record rec) {
				return pathMapper.GetLockFilePath(rec.GetFilePath(repo.SelectedRealmPathProvider));
			}

			public void MakeSureLifetimesAreMerged(Locker trackingFileLocker, IList<Record> lifetimeRecordsList) {
				var fileLockersCore = this.fileLockers.Select(x => x.FileLocker).ToList();
				// Passes the lockers held so far and CheckAbort as the abort callback.
				RepositoryBackupContextHelper.MakeSureLifetimesAreLatestInRealm(
					trackingFileLocker,
					this.repo.TempFolder,
					repo,
					null,
					JobOperationType.DataVerification,
					logger,
					fileLockersCore,
					lifetimeRecordsList,
					CheckAbort
				);
			}

			/// <summary>
			/// Records already held are skipped, so overlapping calls lock each file once. Each new
			/// lock is exclusive, read-write, with a 60000 ms timeout.
			/// </summary>
			public void LockFiles(IEnumerable<Record> records, bool checkForAbort = true) {
				//Lock the files
				foreach (var rec in records) {
					// The blacklist step after a cancellation passes false here, because
					// CheckAbort would throw again while the abort state is still set.
					if (checkForAbort) {
						CheckAbort();
					}
					if (!fileLockers.Any(fl => Equals(fl.Record, rec))) {
						var fileLocker = repo.CreateFileLocker(rec.GetFilePath(repo.SelectedRealmPathProvider), true);
						fileLocker.LockExclusive(60000, FileAccess.ReadWrite);
						fileLockers.Add(new LockedFile(rec, fileLocker));
					}
				}
			}

			/// <summary>
			/// Returns the uncompressed local copy of a locked lifetime, downloading it only when
			/// the file is missing. Callers delete the copy after use, so a later call downloads it
			/// again.
			/// </summary>
			private string FetchLifetimeDatabase(Record record) {
				var lockedFile = fileLockers.Single(fl => Equals(fl.Record, record));

				// The cast succeeds because AnalyzeRdfBlocks stops earlier if any tracked entity
				// is not a virtual machine.
				var vm = (VirtualMachineIdentifier) ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)lockedFile.Record.Payload).Entity;
				string path = LocalPathOf(lockedFile.Record);
				string dir = Paths.GetDirectoryName(path);

				path = Paths.Combine(dir, RealmPathProvider.LifetimeDbUncompressedFilename);
				if (!FileOp.Exists(path)) {
					if (!FolderOp.Exists(dir)) {
						logger.Trace(this, MethodBase.GetCurrentMethod(), "Creating folder: " + dir);
						FolderOp.Create(dir);
					}
					
					using (var fileStream = new AltFileStream(path, AltFileStream.OpenMode.Create, logger)) {
						repo.FetchTrackedLifetimeDatabase(vm.CustomerId, vm.ClusterId, vm.VmId, fileStream, lockedFile.FileLocker);
					}
				}


				return path;
			}

			/// <summary>
			/// Fetches the freespace database
			/// </summary>
			private string FetchFreespaceDatabase(int rdfId) {
				// Finds the single locked free-space record for this id; fails if the id was not
				// locked.
				var lockedFile = fileLockers.Single(fl => (fl.Record.Category == Categories.FreeSpaceDb) && (((IdPayload) fl.Record.Payload).Id == rdfId));

				string path = LocalPathOf(lockedFile.Record);
				string dir = Paths.GetDirectoryName(path);

				path = Paths.Combine(dir, RealmPathProvider.GetFreeSpaceDbUncompressedFilename(rdfId));
				// An existing local copy is reused, and FileChecksum then keeps the value from the
				// earlier fetch.
				if (!FileOp.Exists(path)) {
					if (!FolderOp.Exists(dir)) {
						logger.Trace(this, MethodBase.GetCurrentMethod(), "Creating folder: " + dir);
						FolderOp.Create(dir);
					}

					using (var fileStream = new AltFileStream(path, AltFileStream.OpenMode.Create, logger)) {
						lockedFile.FileChecksum = repo.FetchFreeSpaceDatabase(rdfId, fileStream, lockedFile.FileLocker);
					}
				}

				return path;
			}

			/// <summary>
			/// Uploads the local free-space copy under its existing lock, with the given size
			/// figures, and stores the checksum that comes back.
			/// </summary>
			private void PutFreespaceDatabase(int rdfId, long fileSize, long dataInUse) {
				var lockedFile = fileLockers.Single(fl => (fl.Record.Category == Categories.FreeSpaceDb) && (((IdPayload)fl.Record.Payload).Id == rdfId));

				string path = LocalPathOf(lockedFile.Record);
				string dir = Paths.GetDirectoryName(path);
				path = Paths.Combine(dir, RealmPathProvider.GetFreeSpaceDbUncompressedFilename(rdfId));

				// FileShare.None keeps other writers off the local copy during the upload.
				using (var fileStream = new CompatibleFileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, logger)) {
					lockedFile.FileChecksum = repo.PutFreeSpaceDatabase(rdfId, fileStream, fileSize, dataInUse, lockedFile.FileLocker, lockedFile.FileChecksum, false, null);
					fileStream.Close();
				}
			}
			/// <summary>
			/// For each locked lifetime, merges its blocks into the DV work list of every
			/// free-space file at or after the resume id. It then deletes the lifetime copy and
			/// returns the sum of the merge counts.
			/// </summary>
			public long GatherRdfInfo(AnalyzeRdfParameters parameters) {
				progressEventHandler?.Invoke(this, new DataVerificationEventArgs(OperationType.GettingLifetimes, 0, 0));

				//Fetch the lifetimes and make an union list of the blocks
				var lifetimes = fileLockers.Where(fl => fl.Record.Category == Categories.LifetimeDb);
				long totalUniqueBlocks = 0;
				foreach (var lifetimeRdf in lifetimes) {
					string lifetimeTempPath = FetchLifetimeDatabase(lifetimeRdf.Record);

					logger.Trace(this, MethodBase.GetCurrentMethod(), "Processing lifetime: " + lifetimeTempPath);

					//Get the maximum timestamp of last used from the table
					DateTime lastUsed;
					using (var lifetimeDb = new LifetimeDatabase(lifetimeTempPath, logger)) {
						lifetimeDb.Open(FileMode.Open);
						lastUsed = lifetimeDb.GetMaxLastUsed();
					}
					logger.Trace(this, MethodBase.GetCurrentMethod(), $"Max Last Used: {lastUsed.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")} ({lastUsed.Ticks})");

					//Subtract the verification interval form the time
					var timeCutOff = new DateTime(Math.Max(lastUsed.Ticks - parameters.CutoffInterval.Ticks, 0L), DateTimeKind.Utc);
					logger.Trace(this, MethodBase.GetCurrentMethod(), $"Cutoff:        {timeCutOff.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")} ({timeCutOff.Ticks})");

					//Fetch all RawDataFiles
					foreach (var rdfId in fileLockers.Where(fl => fl.Record.Category == Categories.FreeSpaceDb).Select(fl => ((IdPayload) fl.Record.Payload).Id).OrderBy(id=>id).Where(id=>id>=parameters.StartFromRawDataFileId)) {
						CheckAbort();

						logger.Trace(this, MethodBase.GetCurrentMethod(), $"RDF:           {rdfId}");

						using (var tempVerificationDatabase = new TempDataVerificationDatabase(Paths.Combine(repo.TempFolder, string.Format(DataVerificationDbFilenamePattern, rdfId)), rdfId, logger)) {
							tempVerificationDatabase.Open(FileMode.OpenOrCreate);

							// The resume offset applies only to the file the resume points at;
							// later files start at offset 0.
							var startOffset = rdfId == parameters.StartFromRawDataFileId ? parameters.StartFromRawDataFileOffset : 0L;
							logger.Trace(this, MethodBase.GetCurrentMethod(), $"RDF offset:    {startOffset}");

							totalUniqueBlocks += tempVerificationDatabase.MergeLifetimeBlocks(lifetimeTempPath, timeCutOff, startOffset);
						}
					}

					//Clean up the lifetime
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Deleting: " + lifetimeTempPath);
					FileOp.SafeDelete(lifetimeTempPath);
				}

				logger.Trace(this, MethodBase.GetCurrentMethod(), "Total blocks: " + totalUniqueBlocks.ToString());
				return totalUniqueBlocks;
			}

			/// <summary>
			/// Checks every block in each free-space file's work list against its raw data file, in
			/// ascending file id order. It collects bad blocks and uploads changed free-space
			/// databases, and returns how many blocks were checked.
			/// </summary>
			public long VerifyRdfs(AnalyzeRdfParameters parameters, long totalUniqueBlocks, DataVerificationResume resumeInfo, out IList<BlockBlack> badBlocks) {
				badBlocks = new List<BlockBlack>();

				//Process all RawDataFiles
				var freespaceRdfsIds =  (from freespaceRdf in fileLockers where freespaceRdf.Record.Category == Categories.FreeSpaceDb select ((IdPayload) freespaceRdf.Record.Payload).Id).OrderBy(id=>id);

				// One block object is reused for every check; its lengths and treated checksum are
				// reset before each check.
				var killBlock = new BlockShared();
				bool wholeRdfNotJustData;
				switch (parameters.Mode) {
					case DataVerificationMode.WholeRDFIncludingHeaderCheck:
						wholeRdfNotJustData = true;
						break;
					case DataVerificationMode.DataPayloadOnlyNoHeaderCheck:
						wholeRdfNotJustData = false;
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

				var totalBlocksVerified = 0L;
				long totalDataVerified = 0;

				var progressInterval = TimeSpan.FromMinutes(1);
				var progressCts = DateTime.UtcNow.Add(progressInterval);

				uint totalBlackedBlocks = 0;

				using (var checkBlockState = new RawDataFile.CheckBlockHeaderAndPayloadContext()) {
					foreach (var rdfId in freespaceRdfsIds) {
						resumeInfo.RawDataFileId = rdfId;
						resumeInfo.RawDataFileOffset = 0; //Start verification from the start of the rdf, the block progress is already stored in the temporary skiplist
						CheckAbort();

						var rdfSize = FileOp.GetFileSize(repo.SelectedRealmPathProvider.GetRawDataFilePath(rdfId), true);
						// Files before the resume id are not checked, but their size still counts
						// toward progress, so the percentage continues from where the last run
						// stopped.
						if (rdfId < parameters.StartFromRawDataFileId) {
							logger.Trace(this, MethodBase.GetCurrentMethod(), $"Skipping RDF {rdfId} due to resume ({rdfSize} bytes)");
							totalDataVerified += rdfSize;
							progressEventHandler?.Invoke(this, new DataVerificationEventArgs(OperationType.Verifying, totalDataVerified, parameters.TotalRealmRdfSizeInBytes));
							continue;
						}
						logger.Trace(this, MethodBase.GetCurrentMethod(), $"Verifying RDF {rdfId} ({rdfSize} bytes)");
						killBlock.RawDataFileId = rdfId;

						uint verifiedBlocks = 0;
						long fileSize = 0, dataInUse = 0;
						var tempDataVerificationDatabasePath = Paths.Combine(repo.TempFolder, string.Format(DataVerificationDbFilenamePattern, rdfId));
						logger.Trace(this, MethodBase.GetCurrentMethod(), "Verifying " + tempDataVerificationDatabasePath);

						using (var tempVerificationDatabase = new TempDataVerificationDatabase(tempDataVerificationDatabasePath, rdfId, logger)) {
							tempVerificationDatabase.Open(FileMode.OpenOrCreate);

							// With SkipFreeSpaceCheck, no free-space database is fetched or
							// opened, and freespaceDatabase stays null.
							var freespaceDbTempPath = parameters.SkipFreeSpaceCheck ? null : FetchFreespaceDatabase(rdfId);

							using (var rdfFile = new RawDataFile(repo.SelectedRealmPathProvider, rdfId, logger))
							using (var freespaceDatabase = parameters.SkipFreeSpaceCheck ? null : new FreeSpaceDatabase(freespaceDbTempPath, logger)) {
								rdfFile.OpenForRestore();
								freespaceDatabase?.Open(FileMode.Open);

								var startOffset = rdfId == parameters.StartFromRawDataFileId ? parameters.StartFromRawDataFileOffset : 0L;
								logger.Trace(this, MethodBase.GetCurrentMethod(), $"RDF start offset: {startOffset}");

								foreach (var blockBlack in tempVerificationDatabase.GetAllBlocks(startOffset)) {
									resumeInfo.RawDataFileOffset = blockBlack.RawDataFileOffset;
									CheckAbort();
									progressEventHandler?.Invoke(this, new DataVerificationEventArgs(OperationType.Verifying, totalDataVerified + blockBlack.RawDataFileOffset, parameters.TotalRealmRdfSizeInBytes));

									killBlock.RawDataFileOffset = blockBlack.RawDataFileOffset;
									killBlock.PlaintextChecksum = blockBlack.PlaintextChecksum;
									// -1 lengths and a null treated checksum are cleared before
									// each check; the finally below marks space only when the
									// check set TreatedLength above 0.
									killBlock.PlaintextLength = -1;
									killBlock.TreatedLength = -1;
									killBlock.TreatedChecksum = null;
									try {
										rdfFile.CheckBlockHeaderAndPayload(checkBlockState, killBlock, wholeRdfNotJustData);
									} catch (Exception e) {
										// Temporary disk or network errors stop the whole run as
										// ALTERR_DATAVERIFY_011, so a lost connection does not
										// mark good blocks as bad.
										var blockError = OperationHelpers.FindWinError(e, OperationHelpers.DiskTempErrors);
										if (blockError != null) {
											logger.Trace(this, MethodBase.GetCurrentMethod(), "Could not access backup location due network error, aborting operation (bad blocks were not updated)");
											throw new Exception("ALTERR_DATAVERIFY_011", e);
										} else {
											badBlocks.Add(blockBlack);
											logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Bad block #" + badBlocks.Count, e);
											logger.Trace(this, MethodBase.GetCurrentMethod(), killBlock);

											// Stopping at BlackBlockMax returns at once, leaving
											// the loop before the free-space upload and progress
											// steps below.
											if (badBlocks.LongCount() >= parameters.BlackBlockMax) {
												logger.Trace(this, MethodBase.GetCurrentMethod(), $"Too many corrupted blocks, stopping verification: {badBlocks.Count} blocks");
												return totalBlocksVerified;
											}
										}
									} finally {
										// Runs for good and bad blocks alike; each MarkAsUsed call
										// that returns true is counted in verifiedBlocks, which is
										// logged as reallocated.
										if (!parameters.SkipFreeSpaceCheck && killBlock.TreatedLength > 0 && freespaceDatabase.MarkAsUsed(killBlock.RawDataFileOffset, killBlock.TreatedLength)) {
											++verifiedBlocks;
										}
									}

									++totalBlocksVerified;

									if (DateTime.UtcNow >= progressCts) {
										logger.Trace(this, MethodBase.GetCurrentMethod(), $"In progress: verified {totalBlocksVerified} of {totalUniqueBlocks} blocks, {badBlocks.Count} black listed, RDF {rdfId}, offset {blockBlack.RawDataFileOffset}");
										progressCts = DateTime.UtcNow.Add(progressInterval);
									}
								}

								// verifiedBlocks can only grow when the free-space check is on, so
								// freespaceDatabase is never null here.
								if (verifiedBlocks > 0) {
									freespaceDatabase.GetMetadata(out fileSize, out dataInUse);
								}
							}
						}

						// The upload happens after the local database is disposed, since
						// PutFreespaceDatabase opens the same file with no sharing.
						if (verifiedBlocks > 0) {
							logger.Trace(this, MethodBase.GetCurrentMethod(), $"Reallocated {verifiedBlocks} blocks for RDF {rdfId}, updating free space");
							//By this step the freespace database has been modified to not use any of the blocks marked as bad blocks, so we save and put it
							PutFreespaceDatabase(rdfId, fileSize, dataInUse);
							totalBlackedBlocks += verifiedBlocks;
						}
						logger.Trace(this, MethodBase.GetCurrentMethod(), $"Verified {totalBlocksVerified} of {totalUniqueBlocks} blocks, {badBlocks.Count} black listed, RDF {rdfId}");
						totalDataVerified += rdfSize;
						progressEventHandler?.Invoke(this, new DataVerificationEventArgs(OperationType.Verifying, totalDataVerified, parameters.TotalRealmRdfSizeInBytes));
					}
				}

				logger.Trace(this, MethodBase.GetCurrentMethod(), "Verified blocks:    " + totalBlocksVerified.ToString());
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Reallocated blocks: " + totalBlackedBlocks.ToString());

				return totalBlocksVerified;
			}

			/// <summary>
			/// Locks the given lifetime records again without abort checks, so this also works
			/// after a cancellation. Already-held locks are skipped. Errors are rethrown as
			/// ALTERR_DATAVERIFY_001.
			/// </summary>
			public void UpdateAffectedVMsFromLifetimeDbs(IEnumerable<Record> records, IEnumerable<BlockBlack> newBlackListBlocks) {
				try {
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting Update of all Affected VMs");
					var requiredLifetimesInOurRealm = records.Where(rec => rec.Category == Categories.LifetimeDb).ToArray();
					logger.Trace(this, MethodBase.GetCurrentMethod(), $"Locking {requiredLifetimesInOurRealm.Length} required lifetimes");
					LockFiles(requiredLifetimesInOurRealm, false);
					logger.Trace(this, MethodBase.GetCurrentMethod(), "All required lifetimes locked");

					ProcessAllAffectedVmsFromLifetimes(requiredLifetimesInOurRealm, newBlackListBlocks);

					logger.Trace(this, MethodBase.GetCurrentMethod(), "Update of all Affected VMs Complete");
				} catch (Exception e) {
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Error while processing all affected VMs from lifetimes: ", e);
					throw new Exception("ALTERR_DATAVERIFY_001", e);
				}
			}

			/// <summary>
			/// With no new blocks, the blacklist is not opened. Otherwise every lifetime writes
			/// into one transaction, and Commit is reached only when every lifetime was processed.
			/// </summary>
			private void ProcessAllAffectedVmsFromLifetimes(IEnumerable<Record> lifetimeRecords, IEnumerable<BlockBlack> newBlackListBlocks) {
				if (newBlackListBlocks.Any()) {
					var dbUncompressedFileName = "BLDB.altdb";
					using (var blacklistDatabase = new BlacklistDatabase(Paths.Combine(repo.TempFolder, dbUncompressedFileName), repo.Logger)) {
						blacklistDatabase.Open(FileMode.Open);

						using (var unitOfWork = blacklistDatabase.StartTransaction()) {
							foreach (var lifetimeRecord in lifetimeRecords) {
								ProcessAffectedVmFromLifetime(lifetimeRecord, newBlackListBlocks, blacklistDatabase);
							}
							unitOfWork.Commit();
						}
					}
				}
			}

			/// <summary>
			/// Adds one affected entity row, with its last-used time, for each new black block that
			/// this lifetime references. It then deletes the local lifetime copy. Errors are
			/// rethrown as ALTERR_DATAVERIFY_002.
			/// </summary>
			private void ProcessAffectedVmFromLifetime(Record lifetimeRecord, IEnumerable<BlockBlack> newBlackListBlocks, BlacklistDatabase db) {
				try {
					var entity = ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)lifetimeRecord.Payload).Entity;
					using (logger.TraceRegion(this, MethodBase.GetCurrentMethod(), $"Updating Affected Entitys for {entity}")) {
						logger.Trace(this, MethodBase.GetCurrentMethod(), "Fetching lifetime to temp folder");
						string lifetimeTempDbFilePath = FetchLifetimeDatabase(lifetimeRecord);

						logger.Trace(this, MethodBase.GetCurrentMethod(), "Fetched lifetime to: " + lifetimeTempDbFilePath);

						logger.Trace(this, MethodBase.GetCurrentMethod(), "Opening temp lifetime: " + lifetimeTempDbFilePath);
						using (var lifetimeDb = new LifetimeDatabase(lifetimeTempDbFilePath, logger)) {
							lifetimeDb.Open(FileMode.Open);
							logger.Trace(this, MethodBase.GetCurrentMethod(), "Opened lifetime");
							var foundItemsForLifetime = 0;
							// newBlackListBlocks may be a lazy Take over the bad block list, so it
							// is enumerated again for each lifetime.
							foreach (var newBlackStuff in newBlackListBlocks) {
								if (lifetimeDb.BlackBlockExists(newBlackStuff, out var lastTimeUsed)) {
									foundItemsForLifetime++;
									db.InsertAffectedEntity(entity, newBlackStuff, lastTimeUsed);
								}
							}

							logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found {foundItemsForLifetime} black list blocks for : {entity}");
						}

						logger.Trace(this, MethodBase.GetCurrentMethod(), "Removing: " + lifetimeTempDbFilePath);
						FileOp.SafeDelete(lifetimeTempDbFilePath);
						logger.Trace(this, MethodBase.GetCurrentMethod(), $"Finished Updating affected Entity: {entity}");
					}
				} catch (Exception e) {
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Error while processing affected Entity from lifetime: ", e);
					throw new Exception("ALTERR_DATAVERIFY_002", e);
				}
			}

			/// <summary>
			/// Tries to unlock every file even after a failure, then throws the first error
			/// wrapped.
			/// </summary>
			public void Shutdown() {
				Exception error = null;

				foreach (LockedFile lockedFileInfo in this.fileLockers) {
					try {
						lockedFileInfo.Unlock();
					} catch (Exception e) {
						error = error ?? e;
					}
				}

				if (error != null) {
					throw WrappedException.Wrap(error);
				}
			}

			#region IDisposable Members

			/// <summary>
			/// Unlock errors are logged as warnings rather than thrown, so leaving a using block
			/// never replaces an exception that is already in flight.
			/// </summary>
			void IDisposable.Dispose() {
				try {
					this.Shutdown();
				}
				catch (Exception e) {
					this.logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to dispose", e);
				}
			}

			#endregion
		}
	}
}
