/*
 * Runs a retention pass over one backup location and reports the result as a
 * RetentionOperationResult. StartDoWork calls, in order, parameter setup, data-verification setup,
 * progress resets, the main retention, and completion progress. MainRetentionOperations reads each
 * realm under a read lock and collects, per entity key, the newest unmaintained version time and
 * the history types. It turns these into cutoff dates from the day-based policies and explicit
 * overrides, then runs RetentionProviderV7 on each realm under a write lock. For remote jobs a
 * timer, together with client polls through ProcessInstruction, decides when End is called, and
 * EndDoWork blocks until the work has finished.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Timers;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;
using Lannoto.Providers.Controllers.Common;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Resources.Strings;
using Lannoto.Services.OffsiteServer.Library.Factories;

#endregion

namespace Lannoto.Services.OffsiteServer.Library.Controllers
{
	internal class RemoteRetentionController : BaseOperationController, IInstructionOperationController
	{

		/// <summary>
		/// Created in StartDoWork and disposed only when the job succeeds, so the folder stays in
		/// place after a failure or an abort.
		/// </summary>
		private IDisposableTemporaryFolderProvider temporaryFolderProvider;
		private RetentionV7Parameters retentionV7Parameters;
		private DedupService dedupServiceDetails;
		/// <summary>
		/// Created once in the constructor and passed to the repository, the dedup service, the
		/// verification provider and the kill list service.
		/// </summary>
		private readonly IConfigurationProvider configurationProvider;
		private BaseOperationResult returnResult;
		private readonly JsonSerializer jsonSerializer = new JsonSerializer();
		private bool doWorkCompleted;
		/// <summary>
		/// Passed by ref into each realm's PerformRetention call, so it collects results across
		/// every realm before it is put into the operation result.
		/// </summary>
		private List<ClusterVmIdentifier> archivedClusterVmIdentifiers;
		/// <summary>
		/// Set at construction, so a client that never polls is measured as idle from the moment
		/// the controller was created.
		/// </summary>
		private DateTime lastClientPoll = DateTime.UtcNow;
		private Timer timer;

		/// <summary>
		/// Filled with each realm's protected VM data sizes and passed on as
		/// StorageBillingVmDetailsList in the result.
		/// </summary>
		private List<StorageBillingVmDetails> storageBillingVmDetails;
		
		protected DataVerificationResults dataVerificationResults;

		/// <summary>
		/// Keyed by realm id, then entity key, then version timestamp. It is filled in the
		/// read-locked first pass and read back through GetRealmVmsHistoryTypes in the write-locked
		/// second pass.
		/// </summary>
		private readonly Dictionary<Guid, Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>>>
			allBackupVersions =
				new Dictionary<Guid, Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>>>();

		/// <summary>
		/// A retention provider subscribes through RegisterAbortEventHandler. Abort and
		/// InvokeOperationAbortIfPending raise the event, and it is cleared after each realm.
		/// </summary>
		private event EventHandler OperationAbortedEventHandler;


		public RemoteRetentionController(
			Job job,
			IOffsiteServerProviderFactory providerFactory,
			ILogProvider logProvider)
			: base(job, providerFactory, logProvider)
		{
			logProvider?.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"),
				"Instantiating BaseRetentionController");

			// Built before any job work starts, because InitialiseParameters and the main
			// retention both depend on this provider.
			configurationProvider =
				ProviderFactory.DedupProvider.CreateConfigurationProvider(ProviderFactory.ProfileFolderProvider, Logger);
		}

		public override IInstructionOperationController GetInstructionOperationController()
		{
			// Returns the controller itself, so instructions routed to it reach
			// ProcessInstruction.
			return this;
		}

		private void InitialiseParameters()
		{
			string METHOD = MethodBase.GetCurrentMethod().Name;

			if (Job.OperationParameters == null)
			{
				throw new ArgumentNullException(Job.GetType().ToString(),
					"BaseOperationParameters are not  set to an instance");
			}

			// Compares the exact runtime type, so a subclass of RetentionV7Parameters is rejected
			// as well.
			if (Job.OperationParameters.GetType() !=
				typeof (RetentionV7Parameters))
			{
				throw new InvalidCastException("BaseOperationParameters are not of type retentionV7Parameters");
			}

			retentionV7Parameters = Job.OperationParameters as RetentionV7Parameters;

			if (retentionV7Parameters == null)
			{
				throw new InvalidCastException("BaseOperationParameters are not of type retentionV7Parameters");
			}

			Log(METHOD, string.Format("Retention Type: {0}", retentionV7Parameters.RetentionType));

			Job.OperationRetrospective = new RetentionV7Retrospective();
			// A null result is only logged here. MainRetentionOperations throws later if the dedup
			// service details are still missing.
			dedupServiceDetails = ProviderFactory.DedupProvider.GetDedupServiceDetails(
				ProviderFactory.ProfileFolderProvider, Logger);

			if (dedupServiceDetails == null)
			{
				Log(MethodBase.GetCurrentMethod().Name, "No dedup service details provided");
			}
			else
			{
				Log(MethodBase.GetCurrentMethod().Name, "dedup service details provided");
				Log(MethodBase.GetCurrentMethod().Name, "ID:      " + dedupServiceDetails.Id);
				Log(MethodBase.GetCurrentMethod().Name, "Address: " + dedupServiceDetails.Address);
				Log(MethodBase.GetCurrentMethod().Name, "Port:    " + dedupServiceDetails.Port);
			}

			Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

			if (Logger != null)
			{
				Log(METHOD, "RetentionV7Param RestoreFromLocation: " + retentionV7Parameters.RestoreFromLocation);
			}
			
			 // Keeps any list that already exists, so billing details gathered earlier are not
			 // thrown away.
			 storageBillingVmDetails = storageBillingVmDetails ?? new List<StorageBillingVmDetails>();

			ProgressObject = new BaseProgressObject
			{
				AllowAbort = false,
				AllowPause = false,
				ShowMarquee = true,
				CurrentOperationCode = "RETAIN",
				CurrentSubOperationCode = "PREPARING"
			};
			SetProgressObject(ProgressObject, false);

			Log(METHOD, "Preparing backup location...");
			// The job cannot go on without its backup location, so a failure here becomes an
			// exception. StartDoWork turns that into a Failure result.
			if (!ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider,
				Logger, retentionV7Parameters.RestoreFromLocation, false, false))
			{
				Log(METHOD, "Location could not be prepared");
				throw new Exception("ALTERR_DRIVELOCATION_001");
			}

			Log(METHOD, "Exiting " + METHOD);
		}

		private void CreateDataVerificationResults()
		{
			dataVerificationResults = new DataVerificationResults
			{
				AffectedRealms = new List<DataVerificationRealmResult>(),
				BackupLocation = retentionV7Parameters.RestoreFromLocation,
				FullScanComplete = false,
				Percentage = 0
			};
		}
		
		/// <summary>
		/// Adds a realm entry to dataVerificationResults only when the verification provider
		/// reports at least one affected VM.
		/// </summary>
		private void SetAffectedVMs(IDataVerificationProvider verProvider, Guid realmId, string selectedRealmPath)
		{

			var methodName = MethodBase.GetCurrentMethod().Name;

			// Any error is logged as a warning and swallowed. This method runs inside a finally
			// block, and an exception here would replace the retention outcome.
			try
			{
				if (verProvider == null)
				{
					throw new ArgumentNullException(nameof(verProvider));
				}

				var affectedVms = verProvider.GetAffectedVms(selectedRealmPath);

				if (affectedVms == null || affectedVms.Count == 0)
				{
					Log(methodName, string.Format("Realm: {0} has no affected VMs ", realmId));
				}
				else
				{
					Log(methodName, string.Format("Realm: {0} has {1} affected VMs ", realmId, affectedVms.Count));

					var dvRealmResult = new DataVerificationRealmResult(realmId.ToString(), affectedVms.ToList());
					dataVerificationResults.AffectedRealms.Add(dvRealmResult);
				}
			}
			catch (Exception ex)
			{
				Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Unable to set affected VMs for realm {realmId}: ", ex);
			}
		}

		/// <summary>
		/// Counts are always zero. The durations come from Job.OperationTime and the active-time
		/// clock, which this method stops.
		/// </summary>
		private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
		{
			Log(MethodBase.GetCurrentMethod().Name, "Building retention result: " + result.ToString());
			StopActiveTime();
			var endTime = DateTime.Now;

			var operationResult = new RetentionOperationResult
			{
				TimeEnded = endTime,
				TimeStarted = Job.OperationTime,
				ActiveDuration = (long) ActiveTime.TotalSeconds,
				JobResult = result,
				TotalDuration = (long) (endTime.Subtract(Job.OperationTime).TotalSeconds),
				FilesProcessedCount = 0,
				OriginalSizeProcessed = 0,
				TreatedSizeProcessed = 0,
				HasWarnings = warningIcon,
				ArchivedClusterVmIdentifiers = archivedClusterVmIdentifiers,
				DataVerificationResults = dataVerificationResults,
				StorageBillingVmDetailsList = storageBillingVmDetails
			};

			return operationResult;
		}

		private void PreRetentionOperations()
		{
			Log(MethodBase.GetCurrentMethod().Name, "Pre-retention operations...");
			ProgressObject.FileTotal = 0;
			ProgressObject.Total = 0;
			ProgressObject.Current = 0;
			ProgressObject.FileCurrent = 0;
			ProgressObject.ShowMarquee = true;
			SetProgressObject(ProgressObject, false);
		}

		protected void PostRetentionOperations()
		{
			Log(MethodBase.GetCurrentMethod().Name, "Post retention operations...");
			ProgressObject.CurrentSubOperationCode = "RETAIN";
			ProgressObject.CurrentSubOperationCode = "COMPLETING";
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;
			ProgressObject.FileTotal = 0;
			SetProgressObject(ProgressObject, false);
		}

		/// <summary>
		/// Covers an abort requested before the current realm's provider had registered, because
		/// such a provider missed the Abort event.
		/// </summary>
		private void InvokeOperationAbortIfPending()
		{
			if (IsAbortPending())
			{
				OperationAbortedEventHandler?.Invoke(this, null);
			}
		}

		/// <summary>
		/// Sets success only on a completed run or on a missing realm database. The finally block
		/// uses it for the log line, and exceptions still propagate to StartDoWork.
		/// </summary>
		protected void MainRetentionOperations()
		{
			const string METHOD = "MainRetentionOperations";
			Log(METHOD, "Main retention operations...");
			bool success = false;
			bool performRetentionFlag = false;
			try
			{
				long totalVersionSpaceReclaimed = 0;

				Log(METHOD, "Starting to process file list...");

				ProgressObject.CurrentOperationCode = "RETAIN";
				ProgressObject.CurrentSubOperationCode = "PREPARING";
				ProgressObject.Total = 0;
				ProgressObject.ShowMarquee = true;
				SetProgressObject(ProgressObject, false);


				retentionV7Parameters.RetentionPolicies = (retentionV7Parameters.RetentionPolicies ??
				                                           new Dictionary<string, int>());

				retentionV7Parameters.CutoffOverrides =
					retentionV7Parameters.CutoffOverrides ?? new RetentionParameters[0];

				// Lower-cases and trims the policy keys. Two keys that become equal, such as "VM1"
				// and "vm1 ", make ToDictionary throw.
				retentionV7Parameters.RetentionPolicies = retentionV7Parameters.RetentionPolicies.ToDictionary(
					policy => policy.Key.ToLowerInvariant().Trim(), policy => policy.Value);

				Log(METHOD, "Processing delete all overrides and verifying parameters");
				// Checks every override before any realm is touched. A delete-folder override sets
				// its entity's policy to -1 days instead of giving a date.
				foreach (RetentionParameters overrider in retentionV7Parameters.CutoffOverrides)
				{
					if (overrider.ClusterId == null)
					{
						throw new ArgumentException("found vm without a cluster id in overrides");
					}

					if (overrider.VirtualMachine.VirtualMachineSystemId == null)
					{
						throw new ArgumentException("found vm without a vm id in overrides");
					}

					if (!overrider.DeleteFolder)
					{
						// Cutoff overrides are compared with UTC version timestamps later on, so a
						// date of any other kind is refused.
						if (overrider.DeleteOlderThan.Kind != DateTimeKind.Utc)
						{
							throw new ArgumentException("cutoff date for vm is not utc: " + overrider.ClusterId + "|" +
							                            overrider.VirtualMachine.VirtualMachineSystemId);
						}
					}
					else
					{
						string entityKey = RetentionHelper.GetRetentionKey(overrider.Entity);
						Log(METHOD, entityKey + " - will be removed completely");
						if (retentionV7Parameters.RetentionPolicies.ContainsKey(entityKey))
							retentionV7Parameters.RetentionPolicies[entityKey] = -1;
						else
							retentionV7Parameters.RetentionPolicies.Add(entityKey, -1);
					}
				}

				Log(METHOD, "retention policies for this retention controller");

				foreach (var policy in retentionV7Parameters.RetentionPolicies)
				{
					Log(METHOD, policy.Key + " - " + policy.Value.ToString(CultureInfo.InvariantCulture) + " days");
				}


				var latestVersions = new Dictionary<string, DateTime>();
				var oRepository = new RepositoryProvider(retentionV7Parameters.RestoreFromLocation,
					configurationProvider, temporaryFolderProvider.FolderPath, Logger,
					FileAndFolderNames.V7SBasePath);

				try
				{
					// A reset caused by a missing realm database ends the method as a success
					// before the policies are checked. Any other reset is rethrown.
					oRepository.Open(FileMode.Open);
				}
				catch (ResetException rx)
				{
					Log(METHOD, "An error occurred while opening repository", rx);
					if (rx.Detail.Reason == ResetBackupReason.RealmDatabaseMissing)
					{
						Log(METHOD, "reason was a missing realm db. retention is successful");
						success = true;
						return;
					}
					throw;
				}

				//This is a safeguard because if the policy is negative, all unmaintained versions will be deleted
				if (
					retentionV7Parameters.RetentionPolicies.Any(
						x => x.Value < -1))
				{
					throw new ArgumentException("a retention policy with a negative number of days was detected");
				}

				if (dedupServiceDetails == null)
				{
					throw new ArgumentNullException($"dedup service was null");
				}

				Log(METHOD, "Finding involved realms: " + "AosOffsite" + ", " + $"DedupService ID = {dedupServiceDetails.Id}");

				var realms =
					oRepository.GetAllRealms(RepositoryProvider.BackupPartitionType.Client, dedupServiceDetails.Id)
						.Select(x => x.RealmId)
						.ToArray();

				foreach (Guid realmGuid in realms)
				{
					Log(METHOD, "Realm ID: " + realmGuid);
				}

				Log(METHOD, string.Format("Computing latest version timestamps for {0} realm(s)", realms.Length));
				// First pass: collects the latest versions and history types with only a read lock
				// held on each realm.
				foreach (Guid guidRealm in realms)
				{
					oRepository.SelectRealm(guidRealm, FileMode.Open);

					using (
						ProviderFactory.JobWorkerSyncManager.AcquireRealmReadLock(oRepository.SelectedRealmId,
							TimeSpan.FromMilliseconds(-1)))
					{
						oRepository.CheckRealmHealth();
						var additionalBackupVersions =
							new Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>>();

						using (var trackingFile = oRepository.LockAndOpenTrackingFile())
						{
							// Only dedup entity master records are read, and each one gives one
							// entity to pre-process.
							foreach (var dedupEntityMasterRecord in
								trackingFile.UpdateAndReadAll().Where(
									x => x.Category == Categories.DedupEntityMasterRecord))
							{
								var entity =
									((EntityPayload) dedupEntityMasterRecord.Payload).Entity;
								var entityKey = RetentionHelper.GetRetentionKey(entity);
								PreProcessEntityBackupData(oRepository, entity, entityKey, ref latestVersions,
									ref additionalBackupVersions);
							}
							// Add throws if the same realm id appears twice in the realm list.
							allBackupVersions.Add(guidRealm, additionalBackupVersions);
						}
					}
				}

				Log(METHOD, "latest versions for this backup location");

				foreach (var latestVersion in latestVersions)
				{
					Log(METHOD, string.Format("{0} - {1} - {2}", latestVersion.Key,
						latestVersion.Value.ToString(CultureInfo.InvariantCulture), latestVersion.Value.Ticks));
				}

				Log(METHOD, "computing cutoff dates");
				var cutoffDates = new Dictionary<string, DateTime>();

				// Cutoff is the latest unmaintained version minus the policy days. With a latest
				// version at T and a 30-day policy the cutoff is T minus 30 days. A -1 policy
				// gives T plus one day, past every version. An entity with no policy gets
				// DateTime.MinValue.
				foreach (var latestVersion in latestVersions)
				{
					int retentionPeriod;
					if (retentionV7Parameters.RetentionPolicies.TryGetValue(latestVersion.Key, out retentionPeriod))
					{
						cutoffDates.Add(latestVersion.Key, latestVersion.Value.AddDays(-retentionPeriod));
					}
					else
					{
						Log(METHOD, "Could not find retention policy for " + latestVersion.Key);
						cutoffDates.Add(latestVersion.Key,
							DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc));
					}
				}

				Log(METHOD, "Cutoff dates for this retention controller");

				foreach (var cutoffDate in cutoffDates)
				{
					Log(METHOD, string.Format("{0} - {1} - {2}", cutoffDate.Key,
						cutoffDate.Value.ToString(CultureInfo.InvariantCulture), cutoffDate.Value.Ticks));
				}

				Log(METHOD, "Processing raw cutoff date overrides");

				// A date override replaces the computed cutoff, and is added even for an entity
				// that has no versions in the first pass.
				foreach (
					var retentionParameters in
					retentionV7Parameters.CutoffOverrides)
				{
					var entityKey = RetentionHelper.GetRetentionKey(retentionParameters.Entity);

					if (!retentionParameters.DeleteFolder)
					{
						Log(METHOD, string.Format("Overriding {0} with cutoff date {1} - {2}", entityKey,
							retentionParameters.DeleteOlderThan.ToString(CultureInfo.InvariantCulture),
							retentionParameters.DeleteOlderThan.Ticks));

						if (cutoffDates.ContainsKey(entityKey))
							cutoffDates[entityKey] = retentionParameters.DeleteOlderThan;
						else
							cutoffDates.Add(entityKey, retentionParameters.DeleteOlderThan);
					}
				}

				Log(METHOD, "Final cutoff dates for this retention controller");

				foreach (var cutoffDate in cutoffDates)
				{
					Log(METHOD, string.Format("{0} - {1} - {2}", cutoffDate.Key,
						cutoffDate.Value.ToString(CultureInfo.InvariantCulture), cutoffDate.Value.Ticks));
				}


				// Second pass: each realm is locked for writing and retention runs on it, one
				// realm at a time.
				foreach (Guid guidRealm in realms)
				{
					string realmTempFolder = Paths.Combine(temporaryFolderProvider.FolderPath, guidRealm.ToString());
					// Stale content from the first pass is cleared. A folder is only recreated
					// here if it already existed.
					if (FolderOp.Exists(realmTempFolder))
					{
						Logger.Trace(this, MethodBase.GetCurrentMethod(),
							"Clearing realm folder in temp: " + realmTempFolder);
						FolderOp.Delete(realmTempFolder);
						FolderOp.Create(realmTempFolder);
					}
					oRepository.SelectRealm(guidRealm, FileMode.Open);
					Log(METHOD, "locking realm: " + guidRealm);


					using (
						ProviderFactory.JobWorkerSyncManager.AcquireRealmWriteLock(oRepository.SelectedRealmId,
							TimeSpan.FromMilliseconds(-1)))
					{
						Log(METHOD, "Performing retention on realm: " + guidRealm);


						var dedupClientService =
							ProviderFactory.DedupProvider.CreateDedupService(dedupServiceDetails, true, Job.ID, Job.DedupServiceAuthenticationToken, guidRealm, configurationProvider, Logger);

						var verProvider = ProviderFactory.GetDataVerificationProvider(dedupClientService, configurationProvider, temporaryFolderProvider.FolderPath, Logger);

						var realmVmsHistoryTypes = GetRealmVmsHistoryTypes(guidRealm);

						// Declared outside the try, so the finally can release a kill list service
						// even when the retention provider fails to build.
						var killListService = (IKillListService) null;
						try
						{
							var oEntityHistoryManagerFactory = new EntityHistoryManagerFactory(ProviderFactory,
								logger: Logger);
							killListService = ProviderFactory.KillListServiceFactory
																					.CreateKillListService(
																					dedupServiceDetails.Id,
																					dedupServiceDetails.Address,
																					dedupServiceDetails.Port,
																					Job.ID, Job.DedupServiceAuthenticationToken, guidRealm, configurationProvider, Logger);

							var oRetentionProvider = new RetentionProviderV7(cutoffDates,
								dedupClientService,
								killListService,
								ProviderFactory.BackupPathProvider,
								oRepository,
								Job,
								oEntityHistoryManagerFactory,
								realmVmsHistoryTypes,
								Paths.Combine(temporaryFolderProvider.FolderPath, guidRealm.ToString()),
								Logger,
								verificationProvider: verProvider);

							// Subscribes the provider to the abort event, so an Abort arriving
							// during PerformRetention reaches it.
							oRetentionProvider.RegisterAbortEventHandler(ref OperationAbortedEventHandler);

							InvokeOperationAbortIfPending();
							
							try
							{
								ProgressObject.CurrentSubOperationCode = "RUNNING";
								SetProgressObject(ProgressObject, false);
								// Adds this realm's reclaimed space to the running total, which is
								// logged once all realms are done.
								totalVersionSpaceReclaimed += oRetentionProvider.PerformRetention(retentionV7Parameters.RetentionType, ref archivedClusterVmIdentifiers, ref performRetentionFlag);
								
								storageBillingVmDetails.AddRange(oRetentionProvider.GetTotalProtectedVmDataSizeList());
							}
							finally 
							{
								// Clears the subscription so the next realm's provider does not
								// inherit this one's handler.
								OperationAbortedEventHandler = null;
								oRetentionProvider.Dispose();
								// Runs even when retention fails or aborts, so the affected VMs of
								// a partly processed realm still reach the result.
								SetAffectedVMs(verProvider, guidRealm, oRepository.SelectedRealmPathProvider.RealmBasePath);
							}

						}
						finally
						{
							if (killListService != null)
								ProviderFactory.KillListServiceFactory.Release(killListService);
						}
					}
				}

				Log(METHOD,
					"All realms complete. Total space reclaimed in raw data files: " +
					totalVersionSpaceReclaimed.ToString(CultureInfo.InvariantCulture));
				success = true;
				return;
			}
			catch (OperationCanceledException)
			{
				// The progress is switched to ABORTING and the exception is rethrown, so
				// StartDoWork reports an Abort result.
				Log(MethodBase.GetCurrentMethod().Name, "Retention has been aborted");

				ProgressObject.CurrentSubOperationCode = "ABORTING";
				ProgressObject.ShowMarquee = true;
				ProgressObject.AllowAbort = false;
				SetProgressObject(ProgressObject, false);
				throw;
			}
			finally
			{
				if (!success)
				{
					Log(METHOD, "Retention Failure");
				}
				else
				{
					Log(METHOD, "Retention Success");
				}
			}
		}


		public override void Abort()
		{
			base.Abort();
			// Forwards the abort to the provider registered for the current realm. With no
			// subscriber the call does nothing.
			OperationAbortedEventHandler?.Invoke(this, null);
		}

		/// <summary>
		/// Updates latestVersions, which is shared across all realms, with the newest unmaintained
		/// timestamp for the entity key. It also merges the entity's per-version history types into
		/// the realm's map.
		/// </summary>
		private void PreProcessEntityBackupData(RepositoryProvider repositoryProvider, EntityIdentifier entity,
			string entityKey, ref Dictionary<string, DateTime> latestVersions,
			ref Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>> realmEntityDetails)
		{
			var temporaryFolder = Path.Combine(temporaryFolderProvider.FolderPath,
				repositoryProvider.SelectedRealmId.ToString());

			// The history manager is obtained from the Job, so the entity is put on the Job for
			// the length of this call and cleared in the finally block.
			Job.Entity = entity;

			var oEntityHistoryManagerFactory = new EntityHistoryManagerFactory(ProviderFactory, logger: Logger);
			IEntityHistoryManager entityHistoryManager =
				oEntityHistoryManagerFactory.GetEntityHistoryManager(Job, repositoryProvider: repositoryProvider);
			entityHistoryManager.GetBackupDataForRetention(entity, temporaryFolder);

			try
			{
				// int.MaxValue asks for every history entry. Maintained entries are left out of
				// both the latest-version and the history-type data.
				var nonMaintainedHistorEntries =
					entityHistoryManager.GetLatestHistoryEntries(int.MaxValue).Where(x => !x.Maintained).ToList();

				var latestVersion =
					nonMaintainedHistorEntries.OrderByDescending(x => x.VersionTimestamp).FirstOrDefault();

				var vmHistoryTypes = GetVersionsBackupHistoryType(nonMaintainedHistorEntries);

				Dictionary<DateTime, CdpBackupHistoryType> alreadyExistingDetails;
				// Two master records with the same key in one realm are merged. The first history
				// type kept for a timestamp wins.
				if (realmEntityDetails.TryGetValue(entityKey, out alreadyExistingDetails))
				{
					//Skip version already added from same backup location.
					foreach (var vmHistoryType in vmHistoryTypes)
					{
						if (alreadyExistingDetails.ContainsKey(vmHistoryType.Key))
						{
							Logger.Trace(this, MethodBase.GetCurrentMethod(),
								$"Skipping {entityKey} {vmHistoryType.Key} already present for another customer");
						}
						else
						{
							alreadyExistingDetails.Add(vmHistoryType.Key, vmHistoryType.Value);
						}
					}
				}
				else
				{
					realmEntityDetails.Add(entityKey, vmHistoryTypes);
				}

				if (latestVersion == null)
				{
					return;
				}

				// Marks the timestamp as UTC without shifting its value, so it can be compared
				// with the UTC cutoff overrides.
				latestVersion.VersionTimestamp =
					DateTime.SpecifyKind(latestVersion.VersionTimestamp, DateTimeKind.Utc);

				DateTime latestVersionSoFar;

				// Keeps the maximum across realms. A version at T+1h in a later realm replaces T,
				// and T-1h would not.
				if (latestVersions.TryGetValue(entityKey, out latestVersionSoFar))
				{
					if (latestVersion.VersionTimestamp > latestVersionSoFar)
					{
						latestVersions[entityKey] = latestVersion.VersionTimestamp;
					}
				}
				else
				{
					latestVersions.Add(entityKey, latestVersion.VersionTimestamp);
				}
			}
			finally
			{
				Job.Entity = null;
				entityHistoryManager.DeleteCustomFileFromTemp();
			}
		}

		/// <summary>
		///     Group versions which exist multiple times and assign the most common CdpBackupHistoryType
		/// </summary>
		private Dictionary<DateTime, CdpBackupHistoryType> GetVersionsBackupHistoryType(
			List<BackupHistory> nonMaintainedHistorEntries)
		{
			// For a timestamp that appears more than once, the entry with the newest
			// OperationTimestamp decides the type. Two entries at version T with operation times
			// T+1h and T+2h take the type from the T+2h entry.
			var realmEntityDetails = new Dictionary<DateTime, CdpBackupHistoryType>();
			foreach (var groupByTimestamp in nonMaintainedHistorEntries.GroupBy(x => x.VersionTimestamp))
			{
				if (groupByTimestamp.Count() > 1)
				{
					var backupHistory = groupByTimestamp.OrderByDescending(x => x.OperationTimestamp).First();
					realmEntityDetails.Add(groupByTimestamp.Key, backupHistory.CdpBackupHistoryType);
				}
				else
				{
					realmEntityDetails.Add(groupByTimestamp.Key, groupByTimestamp.First().CdpBackupHistoryType);
				}
			}
			return realmEntityDetails;
		}

		private Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>> GetRealmVmsHistoryTypes(Guid realmGuid)
		{
			Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>> value;
			// The realms are the same in both passes, so a miss here means the first pass did not
			// record the realm.
			if (allBackupVersions.TryGetValue(realmGuid, out value))
			{
				Log(MethodBase.GetCurrentMethod().Name,
					$"Found {value.Count} history types for {realmGuid})");
				return value;
			}

			Log(MethodBase.GetCurrentMethod().Name, $"Did not find history types for {realmGuid}");
			throw new InvalidOperationException($"No history types for realm {realmGuid}");
		}

		protected override void StartDoWork()
		{
			const string METHOD = "StartDoWork";
			ErrorMessage errorMessage = null;
			// Reset so the finally block can tell whether a temporary folder was ever created.
			temporaryFolderProvider = null;

			try
			{
				Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), METHOD), "Retention Controller ");

				StartActiveTime();

				// A job cancelled before it starts skips all setup and goes straight to the Abort
				// result.
				if (Job.Cancelled)
				{
					ProgressObject = new BaseProgressObject
					{
						AllowAbort = false,
						AllowPause = false,
						ShowMarquee = true,
						CurrentOperationCode = "RETAIN",
						CurrentSubOperationCode = "CANCELLING"
					};

					throw new OperationCanceledException();
				}

				temporaryFolderProvider =
					ProviderFactory.GetIDisposableTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp);
				Log(METHOD, "Using temporary folder: " + temporaryFolderProvider.FolderPath);
				InitialiseParameters();
				CreateDataVerificationResults();
				PreRetentionOperations();
				MainRetentionOperations();
				PostRetentionOperations();
				returnResult = BuildOperationResult(BaseResult.Success, WarningIcon);
			}
			catch (ControllerException ex)
			{
				errorMessage = ex.ErrorMessage;
				errorMessage.AddTopLevelItem("ALTERR_BASERETENTIONCONTROLLER_006",
					ErrorMessageOperationType.Undefined);
				// Keeps the exception's own BaseResult and adds a top-level message to its error.
				returnResult = BuildOperationResult(ex.BaseResult);
			}
			catch (OperationCanceledException)
			{
				errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
					new Exception("ALTERR_BASERETENTIONCONTROLLER_007"), Job.ID, ErrorMessageOperationType.Cancelling,
					ErrorMessageSeverity.Success, true);
				returnResult = BuildOperationResult(BaseResult.Abort, true);
			}
			catch (Exception ex)
			{
				Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", ex);
				errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
					new Exception("ALTERR_BASERETENTIONCONTROLLER_008", ex), Job.ID,
					ErrorMessageOperationType.Cancelling, ErrorMessageSeverity.Error, false);
				returnResult = BuildOperationResult(BaseResult.Failure);
			}
			finally
			{
				try
				{
					if (errorMessage != null)
					{
						errorMessage.HostGuid = Job.HostId ?? "";
						errorMessage.HostName = Job.HostName ?? "";
						errorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
						errorMessage.VmName = Job.VmName ?? "";
						Log(METHOD, "MAIN EXCEPTION: Adding main error message object:");
						AddErrorMessage(errorMessage);
					}

					// Disposes the temporary folder only after a successful run. Failed and
					// aborted runs leave it in place.
					if (temporaryFolderProvider != null && returnResult != null &&
					    returnResult.JobResult == BaseResult.Success)
					{
						temporaryFolderProvider.Dispose();
					}

					ProgressObject.CurrentSubOperationCode = "COMPLETED";
					SetProgressObject(ProgressObject, false);
				}
				catch (Exception ex)
				{
					Log(MethodBase.GetCurrentMethod().Name,
						returnResult != null && returnResult.JobResult == BaseResult.Success
							? "MAIN EXCEPTION: Adding error message encountered in finally block:"
							: "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");

					var additionalError = ErrorMessageHandler.BuildFromException(DateTime.Now,
						new Exception("ALTERR_BASERETENTIONCONTROLLER_009", ex), Job.ID,
						ErrorMessageOperationType.Cancelling, ErrorMessageSeverity.Error, false);
					AddErrorMessage(additionalError);

					if (returnResult != null && returnResult.JobResult == BaseResult.Success)
					{
						returnResult = BuildOperationResult(BaseResult.Failure);
					}
				}
				finally
				{
					Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), METHOD), "Retention Controller");
					if (returnResult != null)
					{
						Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + returnResult.JobResult);
					}
					// Set in the innermost finally, so EndDoWork's wait loop and the polling
					// client always see completion, even when cleanup itself failed.
					doWorkCompleted = true;
				}
			}

			// A local job ends at once. A remote one waits for the client to collect the final
			// progress.
			if (retentionV7Parameters == null || retentionV7Parameters.Remote == false)
			{
				End(false);
			}
			else
			{
				//Pass end trigger to worker - Start Timer.
				//Once retention is complete, client polls and receives response - then triggers End()
				timer = new Timer(30000) {Enabled = false};
				timer.Elapsed += TimerElapsedEvent;
				timer.Start();
			}

			Log(METHOD, "Exiting DoWork");
		}

		/// <summary>
		/// Stops the idle timer first so it cannot call End again. It then blocks, checking every
		/// 10 seconds, until StartDoWork has finished.
		/// </summary>
		protected override BaseOperationResult EndDoWork()
		{
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "EndDoWork called");
			if (timer != null)
			{
				timer.Stop();
				timer.Dispose();
				timer = null;
				Logger.Trace(this, MethodBase.GetCurrentMethod(), "Timer stopped");

			}
			while (!doWorkCompleted)
			{
				System.Threading.Thread.Sleep(10000); // if we dont wait here, the worker thread will return too early and WOrkQueueProcessor will destroy the controller.
			}
			Logger.Trace(this, MethodBase.GetCurrentMethod(),
				"DoWork completed - EndDoWork can return");


			return returnResult;
		}


		public InstructionResponse ProcessInstruction(Instruction instruction, bool async)
		{
			if (async)
				throw new NotSupportedException("async");

			// The poll time is updated before the instruction type is checked, so even an
			// unsupported instruction resets the idle clock.
			lastClientPoll = DateTime.UtcNow;

			if (instruction.InstructionType == InstructionType.GetRetentionProgress)
			{
				return new InstructionResponse
				{
					InstructionResponseType = InstructionType.GetRetentionProgress,
					InstructionResponseJsonPayload =
						jsonSerializer.Serialize(
							new RemoteSecondaryRetentionStateReturn
							{
								Progress = ProgressObject,
								Completed = doWorkCompleted,
							}
						)
				};
			}
			throw new NotSupportedException();
		}


		private void TimerElapsedEvent(object sender, ElapsedEventArgs args)
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			try
			{
				// If the last poll was 4.5 minutes ago this tick does nothing. The first tick at
				// or past 5 minutes calls End(false).
				if (DateTime.UtcNow.Subtract(lastClientPoll).TotalMinutes >= 5 && doWorkCompleted)
				{
					Log(methodName,
						"Retention is ready and client is not polling anymore. Ending retention manually");
					End(false);
				}
			}
			catch (Exception exc)
			{
				Log(methodName, "Retention Progress timer exception", exc);
			}
		}
	}
}
