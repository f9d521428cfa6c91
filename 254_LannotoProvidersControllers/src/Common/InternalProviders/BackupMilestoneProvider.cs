/*
 * Supplies the milestone-specific steps of a CDP backup controller. Most members hand their work
 * straight to a repository, history manager, delegate or working-folder manager. ScanEventLog
 * finds a start time through GetPreviousMilestoneToScanFrom, then queries the OS event log with
 * the SuspiciousEvents filters. It stores any matches in an events database and returns the count
 * reported for DelayedWriteFailedGrouping. AccumulateBackupHistoryEntryStatistics adds the sizes
 * of interim history entries since the last milestone into an entry, and the two retention methods
 * run dedup or V6 retention. The class keeps no instance state, so calls share nothing but what
 * callers pass in.
 */
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.Retention;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Providers.Retention;
using Lannoto.Providers.Deduplication.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Reflection;
using FileOp = Lannoto.Base.IO.FileOp;
using FolderOp = Lannoto.Base.IO.FolderOp;
using Paths = Lannoto.Base.IO.Paths;

namespace Lannoto.Providers.Controllers.Common.InternalProviders
{
    /// <summary>
    /// Has no instance fields; each call works only on its arguments, the constant and the static
    /// filter table.
    /// </summary>
    internal class BackupMilestoneProvider : IBackupControllerCdpProvider
    {
        /// <summary>
        /// Builds an empty starting result with no realms, no full scan and 0 percent;
        /// SetAffectedVMs later appends realms to the list created here, which it requires to be
        /// non-null.
        /// </summary>
        public DataVerificationResults CreateDataVerificationResult(Lannoto.Contracts.Data.Config.BackupLocation location)
        {
            DataVerificationResults defres = new DataVerificationResults
            {
                AffectedRealms = new List<DataVerificationRealmResult>(),
                BackupLocation = location,
                FullScanComplete = false,
                Percentage = 0
            };

            return defres;
        }

        /// <summary>
        /// Looks up the affected VMs under realmPath and appends them to the results as one realm
        /// keyed by realmGuid; each call adds at most one realm entry.
        /// </summary>
        public void SetAffectedVMs(IDataVerificationProvider verificationProvider, DataVerificationResults dataVerificationResults, string realmGuid, string realmPath, ILogProvider logger)
        {
            try
            {
                // Each check throws into the catch below, so when a logger is supplied a bad
                // argument ends as a logged warning with the results left unchanged rather than as
                // an exception at the caller.
                if (verificationProvider == null)
                {
                    throw new ArgumentNullException(nameof(verificationProvider));
                }

                if (string.IsNullOrEmpty(realmGuid))
                {
                    throw new ArgumentNullException(nameof(realmGuid));
                }

                if (dataVerificationResults == null)
                {
                    throw new ArgumentNullException(nameof(dataVerificationResults));
                }

                if (dataVerificationResults.AffectedRealms == null)
                {
                    throw new ArgumentNullException(nameof(dataVerificationResults.AffectedRealms));
                }

                if (string.IsNullOrEmpty(realmGuid))
                {
                    throw new ArgumentNullException(nameof(realmGuid));
                }

                if (realmPath == null)
                {
                    throw new ArgumentNullException(nameof(realmPath));
                }

                if (logger == null)
                {
                    throw new ArgumentNullException(nameof(logger));
                }

                logger.Trace(this, MethodBase.GetCurrentMethod(), "Getting affected VMs for realm " + realmGuid);
                // Any failure from the provider or the list copy on the next line happens before
                // Add, so no partial realm is recorded.
                IList<AffectedEntity> entities = verificationProvider.GetAffectedVms(realmPath);
                DataVerificationRealmResult resultRealm = new DataVerificationRealmResult(realmGuid, entities.ToList());
                dataVerificationResults.AffectedRealms.Add(resultRealm);
                logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Found {0} affected VMs", entities.Count));
            }
            catch (Exception ex)
            {
                // Failures are only logged at warning level; callers cannot tell from the return
                // value whether a realm was added.
                logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Unable to get affected VMs", ex);
            }
        }

        public long GetTrackedSize(RepositoryProvider repo, string installationId, EntityIdentifier.EntityTypes entityType)
        {
            // The partition is fixed to Dedup, so only installationId and entityType vary between
            // calls.
            return repo.GetTrackedSize(RepositoryProvider.BackupPartitionType.Dedup, installationId, entityType);
        }

        public void PopulateTotalProtectedVmDataSizeInResult(BaseOperationResult operationResult, IBackupHistoryManager historyManager, ILogProvider logger)
        {
            // Forwards unchanged to the shared helper, which fills the protected-data size on the
            // operation result.
            Lannoto.Contracts.Deduplication.Utils.OperationHelpers.PopulateTotalProtectedVmDataSizeInResult(operationResult, historyManager, logger);
        }

        /// <summary>
        /// The decision and both out values come entirely from allowOperationDelegate; this
        /// provider adds no checks of its own.
        /// </summary>
        public bool AllowOperation(Host host, VirtualMachine virtualMachine, BackupLocation primaryBackupLocation, BackupLocation secondaryBackupLocation, string vmBackupFolderPath, out ErrorMessage mainErrorMessage, out DateTime lastSuccesfulBackupForTimezone, AllowOperationDelegate allowOperationDelegate, DateTime? previousSuccessfullBackupVersion)
        {
            return allowOperationDelegate(host, virtualMachine, primaryBackupLocation, secondaryBackupLocation, vmBackupFolderPath, out mainErrorMessage, out lastSuccesfulBackupForTimezone);
        }

        /// <summary>
        /// Group key carried by several filters in SuspiciousEvents; ScanEventLog reads the
        /// per-group totals under this key for both its log line and its return value.
        /// </summary>
        public const int DelayedWriteFailedGrouping = 1;

        /// <summary>
        /// Each filter matches on event id, a provider given by name or GUID, and a level; filters
        /// with Grouping set also count toward that group's total. Event 98 from the same provider
        /// appears twice so that both its Warning and Error levels are matched.
        /// </summary>
        public static readonly EventLogQueryParameters.EventFilter[] SuspiciousEvents = new EventLogQueryParameters.EventFilter[]
          {
                new EventLogQueryParameters.EventFilter
                {
                    // A delayed write to a TXR failed
                    EventId = 140,
                    ProviderGuid = new Guid("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
                    Level = EventLogQueryParameters.Levels.Error,
                },
                new EventLogQueryParameters.EventFilter
                {
                    // An error was detected on device during a paging operation
                    EventId = 52,
                    ProviderName = "disk",
                    Level = EventLogQueryParameters.Levels.Error,
                },
                new EventLogQueryParameters.EventFilter
                {
                    // The file system structure on volume is corrupt and unusable
                    EventId = 50,
                    ProviderName = "Ntfs",
                    Level = EventLogQueryParameters.Levels.Error,
                    Grouping = DelayedWriteFailedGrouping
                },
                new EventLogQueryParameters.EventFilter
                {
                    // We have discovered a corruption on the volume
                    EventId = 55,
                    ProviderGuid = new Guid("{DD70BC80-EF44-421B-8AC3-CD31DA613A4E}"),
                    Level = EventLogQueryParameters.Levels.Warning,
                },
                new EventLogQueryParameters.EventFilter
                {
                    // Virtual hard disk file is corrupted. Error in the hard disk file.
                    EventId = 98,
                    ProviderGuid = new Guid("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
                    Level = EventLogQueryParameters.Levels.Warning,
                },
                new EventLogQueryParameters.EventFilter
                {
                    // Virtual hard disk file is corrupted. Error in the hard disk file.
                    EventId = 98,
                    ProviderGuid = new Guid("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
                    Level = EventLogQueryParameters.Levels.Error,
                },
                new EventLogQueryParameters.EventFilter
                {
                    // The device, \Device\Harddisk2\DR721, has a bad block.
                    EventId = 7,
                    ProviderName = "disk",
                    Level = EventLogQueryParameters.Levels.Warning,
                },
                new EventLogQueryParameters.EventFilter
                {
                    // The IO operation at logical block address 0x7c48e08 for Disk 2 was retried.
                    EventId = 154,
                    ProviderName = "disk",
                    Level = EventLogQueryParameters.Levels.Warning,
                },
                new EventLogQueryParameters.EventFilter
                {
                    // Error communicating with the redirector device.
                    EventId = 50,
                    ProviderName = "mrxsmb",
                    Level = EventLogQueryParameters.Levels.Error,
                    Grouping = DelayedWriteFailedGrouping
                },
                new EventLogQueryParameters.EventFilter
                {
                    // An unexpected network error occurred.
                    EventId = 50,
                    ProviderName = "Mup",
                    Level = EventLogQueryParameters.Levels.Error,
                    Grouping = DelayedWriteFailedGrouping
                },
                new EventLogQueryParameters.EventFilter
                {
                    // During an open or create, a required resource timed out or another network related error occurred.
                    EventId = 139,
                    ProviderName = "Mup",
                    Level = EventLogQueryParameters.Levels.Error,
                    Grouping = DelayedWriteFailedGrouping
                },
                new EventLogQueryParameters.EventFilter
                {
                    // An unsuccessful status was received from a network provider.
                    EventId = 140,
                    ProviderName = "Mup",
                    Level = EventLogQueryParameters.Levels.Error,
                    Grouping = DelayedWriteFailedGrouping
                },
                new EventLogQueryParameters.EventFilter
                {
                    // We have discovered a corruption in file [detail] while reading.
                    EventId = 57,
                    ProviderName = "Ntfs",
                    Level = EventLogQueryParameters.Levels.Error,
                    Grouping = DelayedWriteFailedGrouping
                },
          };

        /// <summary>
        /// Returns the count reported for DelayedWriteFailedGrouping and sets
        /// totalSuspiciousRecords to the number of matched records. For example, if the query
        /// yields 5 records and the provider reports 2 under group 1, the out value is 5 and 2 is
        /// returned.
        /// </summary>
        public uint ScanEventLog(IEventLogQueryProvider eventLogQueryProvider, BaseOperationResult result, Job job, IConfigurationProvider configurationProvider, IBackupHistoryManager backupHistoryManager, ILogProvider logger, out long totalSuspiciousRecords)
        {
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Scanning event log");

            // This is when this job started
            DateTime timestampToScanFrom = job.OperationTime;

            // Try to get the previous successful milestone, and therefore its finish time
            BackupHistory previous = GetPreviousMilestoneToScanFrom(backupHistoryManager, result, logger);
            // A null result covers every case where no earlier milestone qualifies, including
            // lookup errors, so the scan then falls back to the job's own start time.
            if (previous == null)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Previous successfull milestone entry is not available using Job OperationTime");
            }
            else
            {
                // Scanning from the end of the previous milestone also covers events that happened
                // between that milestone and this job.
                timestampToScanFrom = previous.EndTime;
            }

            // The "K" specifier adds the time zone information of the DateTime, so the logged
            // start time can be read unambiguously.
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Scanning event logs from " + timestampToScanFrom.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));

            EventLogQueryParameters queryParameters = new EventLogQueryParameters()
            {
                EventFilters = SuspiciousEvents,
                DateFrom = timestampToScanFrom,
            };

            IDictionary<int, uint> groupTotalCount;
            // Materialized once so the count, the trace loop and the inserts all see the same
            // records. Both the log line below and the return value index groupTotalCount by
            // DelayedWriteFailedGrouping, so the provider must report that key even when nothing
            // matched, or a KeyNotFoundException follows.
            EventRecord[] records = eventLogQueryProvider.GetLogEvents(queryParameters, out groupTotalCount).ToArray();

            if (records.Any())
            {
                // The out value is assigned on both branches, as C# requires before returning.
                totalSuspiciousRecords = records.Length;

                logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Found {0} suspicious records, including {1} {2} records",
                    totalSuspiciousRecords, groupTotalCount[DelayedWriteFailedGrouping], "delayed write failed"));

                foreach (EventRecord record in records)
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Suspicious record: " + record.ToXml());
                }

                // Save all suspicious records
                string eventsDbFilename = Paths.Combine(configurationProvider.VerificationFolder, Lannoto.Resources.Strings.FileAndFolderNames.OsEventsDbFilename);
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Saving records to " + eventsDbFilename);

                // Records are saved only when at least one was found, so a clean scan never
                // creates or opens the database file.
                using (EventsDatabase eventsDb = new EventsDatabase(eventsDbFilename, logger))
                {
                    // OpenOrCreate creates the file on the first scan and reuses it on later ones,
                    // so records from many jobs accumulate in one database.
                    eventsDb.Open(FileMode.OpenOrCreate);

                    // Every record of this scan goes through one unit of work, and Commit is
                    // reached only after every insert has succeeded.
                    using (IUnitOfWork unitOfWork = eventsDb.StartTransaction())
                    {
                        foreach (EventRecord record in records)
                        {
                            // Each row is tagged with the job ID, which is how records from
                            // different scans are told apart in the shared database.
                            eventsDb.Insert(job.ID, record);
                        }

                        unitOfWork.Commit();
                    }
                }

                logger.Trace(this, MethodBase.GetCurrentMethod(), "Saved");
            }
            else
            {
                // Zero is reported here without touching the database.
                totalSuspiciousRecords = 0;
                logger.Trace(this, MethodBase.GetCurrentMethod(), "No suspicious records found");
            }

            return groupTotalCount[DelayedWriteFailedGrouping];
        }

        /// <summary>
        /// Picks the milestone whose end time should start the event-log scan, or returns null to
        /// make ScanEventLog use the job's start time. It returns a milestone only when Operation
        /// entries exist after it, and any exception also yields null.
        /// </summary>
        private BackupHistory GetPreviousMilestoneToScanFrom(IBackupHistoryManager backupHistoryManager, BaseOperationResult result, ILogProvider logger)
        {
            try
            {
                // A successful job asks for two entries, so the first can stand as the newest
                // milestone and the second as the one to scan from; a failed job asks for just one
                // and uses it directly.
                int entriesToFind = result.JobResult == BaseResult.Success ? 2 : 1;

                CdpBackupHistoryType?[] types = new CdpBackupHistoryType?[]
                {
                    CdpBackupHistoryType.Milestone,
                    CdpBackupHistoryType.V6Milestone,
                    CdpBackupHistoryType.V7Milesonte,
                    null
                };

                // Only successful entries of the listed types are requested; the code below reads
                // the first item as the newest.
                List<BackupHistory> historyItems = backupHistoryManager.GetLatestHistoryEntries(entriesToFind, BaseResult.Success, false, types).ToList();

                // Get the most recent Milestone
                BackupHistory mostRecentMilestone = null;
                BackupHistory lastSuccessfulMilestone = null;

                // Example: a successful job gets back [M2, M1], so M1 becomes the scan start if
                // Operation entries lie between M1 and M2. A failed job gets back [M1] and checks
                // from M1 with no upper bound.
                if (entriesToFind == 2)
                {
                    if (historyItems.Count == 2)
                    {
                        mostRecentMilestone = historyItems.First();
                        lastSuccessfulMilestone = historyItems.Last();
                    }
                    else
                    {
                        // Fewer than two milestones means there is no earlier milestone to scan
                        // from.
                        return null;
                    }
                }
                else if (entriesToFind == 1)
                {
                    if (historyItems.Count == 1)
                    {
                        lastSuccessfulMilestone = historyItems.First();
                    }
                    else
                    {
                        // No successful milestone at all means there is no starting point.
                        return null;
                    }
                }

                // Look for operations between them
                CdpBackupHistoryType[] operationTypes = new CdpBackupHistoryType[]
                {
                    CdpBackupHistoryType.Operation
                };

                // When only one entry was requested mostRecentMilestone stays null, so the upper
                // bound passed is null.
                bool operationsFound = backupHistoryManager.GetEntriesBetween(lastSuccessfulMilestone.VersionTimestamp, mostRecentMilestone?.VersionTimestamp, null, operationTypes).Any();

                if (operationsFound)
                {
                    // Returned only when operations were recorded between the two milestones.
                    return lastSuccessfulMilestone;
                }

                // No operations in between means this milestone is not used, so the scan starts at
                // the job's own operation time.
                return null;
            }
            catch (Exception ex)
            {
                logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Unable to get latest successful milestone from backup history", ex);
                // Lookup errors are downgraded to a warning so the event-log scan can still run
                // from the job time.
                return null;
            }
        }

        /// <summary>
        /// Estimates the space the sources need on the primary location and passes that figure to
        /// the backup provider. The method returns nothing, so any shortage is reported by
        /// backupProvider.CheckFreeSpace itself.
        /// </summary>
        public void CheckFreeSpace(SourceDescriptor[] sourceDescriptors, bool freeSpaceOverride, IProfileFolderProvider profileFolderProvider, IBackupProvider backupProvider, ILogProvider logger, LicenseKeyEdition licenseKeyEdition)
        {
            // Either the caller's flag or the presence of the override file under the override
            // folder's parent skips the whole check.
            if ((freeSpaceOverride) ||
                (FileOp.Exists(Paths.Combine(profileFolderProvider.OverrideFolderParent, Lannoto.Resources.Strings.FileAndFolderNames.OverrideFreeSpaceFile))))
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping free space check due to override file");
                return;
            }

            // Checking space on primary (destination) backup location
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Checking free space on primary");
            // The estimate counts pre-allocation and buffer space and ignores space already used
            // by previous entities, which makes it a full allowance rather than a delta.
            long totalSpace = Estimate.StorageSpaceRequired(sourceDescriptors, preAllocate: true, ignoreSpaceFromPreviousEntities: true, includeBufferSpace: true, logger: logger);
            backupProvider.CheckFreeSpace(totalSpace, licenseKeyEdition);
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Done free space on primary");
        }

        public void CheckAndPerformRepoRepairs(ResetFlag resetFlag, BackupLocation location, ResetCorruptionDetail resetCorruptionDetail,
            string tempFolderPath, IConfigurationProvider configurationProvider, ILogProvider logProvider)
        {
            // Repairs run only when a reset is both required and permitted; otherwise the call
            // does nothing.
            if (resetFlag.ResetRequired && resetFlag.ResetPermissionGranted)
            {
                // Do repo repairs in its own folder
                var repoRepairTmpDir = Paths.Combine(tempFolderPath, "Repairs");

                // The Repairs subfolder is created before the repository provider is constructed,
                // because that provider is given it as its working folder.
                FolderOp.Create(repoRepairTmpDir);

                // Built against the V7 base path, so repairs act on the V7 repository layout at
                // this location.
                var repositoryProvider = new RepositoryProvider(location, configurationProvider, repoRepairTmpDir, logProvider, Lannoto.Resources.Strings.FileAndFolderNames.V7BasePath);

                // resetCorruptionDetail is passed unchanged, so the scope of the repair is decided
                // inside Repair.
                repositoryProvider.Repair(resetCorruptionDetail);
            }
        }

        public void CheckVmHealth(RepositoryProvider repo, string customerId, string clusterId, string vmId)
        {
            // Forwards unchanged; the health rules live in the repository provider.
            repo.CheckVmHealth(customerId, clusterId, vmId);
        }

        public void CheckEntityHealth(RepositoryProvider repo, EntityIdentifier entity)
        {
            // Forwards unchanged; the health rules live in the repository provider.
            repo.CheckEntityHealth(entity);
        }

        /// <summary>
        /// Creates a kill-list service bound to the dedup service endpoint, job token and realm,
        /// plus a retention policy. It starts the service, runs VM retention with the configured
        /// lock timeout, batch size and parallelism, and always releases both objects afterwards.
        /// </summary>
        public void PerformInlineRetention(DedupService dedupServiceDetails, Job jobDetails, Guid realmId, RetentionSettings retentionSettings, IKillListServiceFactory killListServiceFactory, IRetentionPolicyFactory retentionPolicyFactory, Lannoto.Contracts.Deduplication.IWorkingFolderManager workingFolderManager, Lannoto.Contracts.Deduplication.IRepositoryBackupContext repoBackupContext, IBackupHistoryManager backupHistoryManager, IConfigurationProvider cfg, IDataVerificationProvider dataVerificationProvider, ILogProvider logger)
        {
            using (logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Inline Retention"))
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), retentionSettings, "Retention Settings:");
                IKillListService killListService = killListServiceFactory.CreateKillListService(
                    dedupServiceDetails.Id,
                    dedupServiceDetails.Address,
                    dedupServiceDetails.Port,
                    jobDetails.ID,
                    jobDetails.DedupServiceAuthenticationToken,
                    realmId,
                    cfg,
                    logger);

                // Obtained from the factory and handed back to it in the finally block below, so
                // the factory decides its lifetime.
                IRetentionPolicy retentionPolicy = retentionPolicyFactory.CreateRetentionPolicy();

                try
                {
                    // Start is inside the try, so Stop and Release still run when starting fails.
                    killListService.Start(realmId);
                    // A fresh retention manager per call, sharing only the logger.
                    Lannoto.Contracts.Deduplication.Retention.IVmRetentionManager retentionManager = new VmRetentionManager(logger);
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Performing retention");
                    // The batch size and degree of parallelism come from configuration, so
                    // changing those settings changes how this call works without any code change
                    // here.
                    retentionManager.RetainAndApproveVm(workingFolderManager, killListService, repoBackupContext, retentionSettings, retentionPolicy, backupHistoryManager, dataVerificationProvider, cfg.DedupFileLockShortTimeout, cfg.KillListServiceBatchSize, cfg.DegreeOfParallelism);
                }
                finally
                {
                    // The null checks let the finally block run cleanly when a factory returns
                    // nothing.
                    if (retentionPolicy != null)
                    {
                        retentionPolicyFactory.Release(retentionPolicy);
                    }

                    if (killListService != null)
                    {
                        // The service is stopped before being released to its factory.
                        killListService.Stop();
                        killListServiceFactory.Release(killListService);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the delta, transmitted and uncompressed sizes of every successful Interim entry
        /// since the latest successful milestone onto backupHistoryEntry. For example, an entry
        /// with D=100 and two interims with D=30 and D=20 ends with D=150.
        /// </summary>
        public void AccumulateBackupHistoryEntryStatistics(BackupHistory backupHistoryEntry, IBackupHistoryManager backupHistoryManager, ILogProvider logger)
        {
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Finding previous milestone");
            CdpBackupHistoryType?[] types = new CdpBackupHistoryType?[]
            {
                CdpBackupHistoryType.Milestone,
                CdpBackupHistoryType.V6Milestone,
                CdpBackupHistoryType.V7Milesonte,
                null
            };

            // Only one entry is requested, so SingleOrDefault yields that milestone or null.
            BackupHistory previousMilestone = backupHistoryManager.GetLatestHistoryEntries(1, BaseResult.Success, false, types).SingleOrDefault();
            if (previousMilestone == null)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Milestone not found");
                // With no milestone to count from, the entry's sizes are left untouched.
                return;
            }

            logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format(
                "Before:  D:{0,15} T:{1,15} U:{2,15}",
                backupHistoryEntry.DeltaSize,
                backupHistoryEntry.TransmittedSize,
                backupHistoryEntry.UncompressedWrittenData
                ));

            logger.Trace(this, MethodBase.GetCurrentMethod(), "Finding entries since milestone version " +
                previousMilestone.VersionTimestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") +
                " (Operation " + previousMilestone.OperationTimestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + ")");

            // Grab all the entries since then
            CdpBackupHistoryType[] filterTypes = new CdpBackupHistoryType[]
            {
                CdpBackupHistoryType.Interim
            };

            // A null upper bound makes the range open-ended, so every successful Interim entry
            // from the milestone's version timestamp onward is included.
            IEnumerable<BackupHistory> historyEntries = backupHistoryManager.GetEntriesBetween(previousMilestone.VersionTimestamp, null, BaseResult.Success, filterTypes);

            // Totals are built separately and added to the entry once at the end, so the Before
            // line shows the entry's own values.
            long accumulatedDeltaSize = 0;
            long accumulatedTransmittedSize = 0;
            long accumulatedUncompressedWrittenData = 0;

            foreach (BackupHistory historyEntry in historyEntries)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Accumulating interim version " +
                    historyEntry.VersionTimestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") +
                    " (Operation " + historyEntry.OperationTimestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + ")");
                logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format(
                    "Interim: D:{0,15} T:{1,15} U:{2,15}",
                    historyEntry.DeltaSize,
                    historyEntry.TransmittedSize,
                    historyEntry.UncompressedWrittenData
                    ));

                accumulatedDeltaSize += historyEntry.DeltaSize;
                accumulatedTransmittedSize += historyEntry.TransmittedSize;
                accumulatedUncompressedWrittenData += historyEntry.UncompressedWrittenData;
            }

            // The entry is changed in place; the caller is responsible for persisting it.
            backupHistoryEntry.DeltaSize += accumulatedDeltaSize;
            backupHistoryEntry.TransmittedSize += accumulatedTransmittedSize;
            backupHistoryEntry.UncompressedWrittenData += accumulatedUncompressedWrittenData;

            logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format(
                "After:   D:{0,15} T:{1,15} U:{2,15}",
                backupHistoryEntry.DeltaSize,
                backupHistoryEntry.TransmittedSize,
                backupHistoryEntry.UncompressedWrittenData
                ));
        }

        /// <summary>
        /// Runs retention on a VM's V6-format backup folder at the given cutoff and adds the
        /// results to controllerRetentionResults when they keep any history entries. Every error is
        /// caught and traced, so a failure never stops the caller.
        /// </summary>
        public void PerformV6Retention(IProviderFactory providerFactory, DateTime cutoffDate, BackupLocation backupLocation, Host hostMachine, VirtualMachine virtualMachine, List<RetentionResults> controllerRetentionResults, ILogProvider logger)
        {
            try
            {
                // No retention needed if less than 1 day
                if (virtualMachine.BackupSettings == null || virtualMachine.BackupSettings.RetentionDays < 1)
                {
                    // A missing settings object or a retention of less than one day leaves the
                    // folder untouched.
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "V6 Retention is not going to run");
                    return;
                }

                // Locations using Lannoto shares are skipped before any path is built.
                if (backupLocation.IsLannotoShared())
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "V6 Retention is not supported for backup locations using Lannoto shares");
                    return;
                }

                string vmBackupFolderPath = providerFactory.BackupPathProvider.GetBackupFolderPath(backupLocation, hostMachine, virtualMachine);
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Calculated V6 VmBackupFolder path as " + vmBackupFolderPath);

                // Without an existing V6 folder there is nothing to retain, so no temporary folder
                // is created.
                if (!FolderOp.Exists(vmBackupFolderPath))
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "V6 Backup folder does not exist. Retention is not going to run");
                    return;
                }

                logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("V6 retention cutoff date calculated to {0}", cutoffDate));

                // The temporary folder lives only for the retention run and is disposed when the
                // using block ends, even if retention throws.
                using (IDisposableTemporaryFolderProvider disposableTemporaryFolderProvider = providerFactory.GetIDisposableTempFolderProvider(null, "", ""))
                {
                    RetentionResults retentionResults = providerFactory.GetIRetentionProvider(
                        vmBackupFolderPath,
                        disposableTemporaryFolderProvider.FolderPath,
                        providerFactory.BackupPathProvider.BackupDataDbFileName,
                        logger)
                            .PerformRetention(cutoffDate, true);

                    // A null result is skipped entirely, so nothing is added or logged.
                    if (retentionResults != null)
                    {
                        // Only results that kept at least one history entry are passed up to the
                        // controller's list.
                        if (retentionResults.MaintainedBackupHistoryEntries != null && retentionResults.MaintainedBackupHistoryEntries.Any())
                        {
                            logger.Trace(this, MethodBase.GetCurrentMethod(), "Adding Maintained Backup History Entries to RetentionResults");
                            controllerRetentionResults.Add(retentionResults);
                        }

                        // MaintainedFiles is enumerated without a null check; a null list throws
                        // and is caught by the outer handler after any add above has already
                        // happened.
                        foreach (PostRetentionBackupFile file in retentionResults.MaintainedFiles)
                        {
                            logger.Trace(this, MethodBase.GetCurrentMethod(), "File Maintained - " + file.BackupFile.File + " : " + file.BackupFile.Operation.ToString());
                        }

                        if (retentionResults.MaintainedBackupHistoryEntries != null)
                        {
                            foreach (BackupHistory entry in retentionResults.MaintainedBackupHistoryEntries)
                            {
                                logger.Trace(this, MethodBase.GetCurrentMethod(), "History Entry Maintained - " + entry.VersionTimestamp.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are written at trace level rather than as warnings and are swallowed.
                logger.Trace(this, MethodBase.GetCurrentMethod(), "V6 Retention Error - ", ex);
            }
        }

        public void SaveVmDetails(Lannoto.Contracts.Deduplication.IWorkingFolderManager workingManager, string vmName, string vmClusterId, string vmHostId, string vmHostName)
        {
            // Forwards unchanged to the working-folder manager, which decides where the VM details
            // are stored.
            workingManager.SaveVmDetails(vmName, vmClusterId, vmHostId, vmHostName);
        }
    }
}
