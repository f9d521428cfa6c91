/*
 * Supplies the milestone-aware steps a backup controller runs around a CDP backup. These steps
 * cover sizing the backup location, gating operations, checking free space, and scanning the
 * Windows event log for disk, file system and share errors. They also cover inline retention,
 * folding interim statistics into a history entry, checking host OS support and saving VM detail
 * files. Most members forward to helpers; the history-driven logic is local. ScanEventLog relies
 * on GetPreviousMilestoneToScanFrom to choose where its scan starts, and that method and
 * AccumulateBackupHistoryEntryStatistics both ask the history manager for the same milestone-like
 * history types. The only instance state is the options object read for the size timeout.
 */
using Lannoto.Base.IO;
using OperationHelpers = Lannoto.Contracts.Deduplication.Utils.OperationHelpers;
using Lannoto.Common.Tracing;
using Lannoto.Common.ThinDB;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Deduplication.Utils;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Mappers;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Providers.Retention;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Threading;

namespace Lannoto.Providers.Controllers.Common.InternalProviders
{
    internal class BackupControllerMilestoneProvider : IBackupControllerCdpProvider
    {
        /// <summary>
        /// Filters passed as they are to the event log query in ScanEventLog; each matches one
        /// event ID from one provider, named either by provider name or by GUID, at one level.
        /// Matches of filters carrying Grouping = DelayedWriteFailedGrouping are also counted under
        /// that key, and that count is what ScanEventLog returns. The same ID and provider can
        /// appear twice with different levels, as the two ID 98 entries do, so both levels are
        /// caught.
        /// </summary>
        public static readonly EventLogQueryParameters.EventFilter[] SuspiciousEvents = new EventLogQueryParameters.EventFilter[]
        {
            // definite stuff (one by one)
            new EventLogQueryParameters.EventFilter
            {
                EventId = 140,
                ProviderGuid = new Guid("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
                Level = EventLogQueryParameters.Levels.Error
            },
            // disk error (read error)
            new EventLogQueryParameters.EventFilter
            {
                EventId = 52,
                ProviderName = "disk",
                Level = EventLogQueryParameters.Levels.Error
            },
            // ntfs error (one by one)
            new EventLogQueryParameters.EventFilter
            {
                EventId = 50,
                ProviderName = "Ntfs",
                Level = EventLogQueryParameters.Levels.Error,
                Grouping = DelayedWriteFailedGrouping //count
            },
            // ntfs corruption
            new EventLogQueryParameters.EventFilter
            {
                EventId = 55,
                ProviderGuid = new Guid("{DD70BC80-EF44-421B-8AC3-CD31DA613A4E}"),
                Level = EventLogQueryParameters.Levels.Critical
            },
            // storage timeout 1
            new EventLogQueryParameters.EventFilter
            {
                EventId = 98,
                ProviderGuid = new Guid("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
                Level = EventLogQueryParameters.Levels.Critical
            },
            // storage timeout 2
            new EventLogQueryParameters.EventFilter
            {
                EventId = 98,
                ProviderGuid = new Guid("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
                Level = EventLogQueryParameters.Levels.Error
            },
            // "bad block read"
            new EventLogQueryParameters.EventFilter
            {
                EventId = 7,
                ProviderName = "disk",
                Level = EventLogQueryParameters.Levels.Critical
            },
            //"bus reset"
            new EventLogQueryParameters.EventFilter
            {
                EventId = 154,
                ProviderName = "disk",
                Level = EventLogQueryParameters.Levels.Critical
            },
            // netname not found (one by one)
            new EventLogQueryParameters.EventFilter
            {
                EventId = 50,
                ProviderName = "mrxsmb",
                Level = EventLogQueryParameters.Levels.Error,
                Grouping = DelayedWriteFailedGrouping //count
            },
            // DFS timeout (one by one)
            new EventLogQueryParameters.EventFilter
            {
                EventId = 50,
                ProviderName = "Mup",
                Level = EventLogQueryParameters.Levels.Error,
                Grouping = DelayedWriteFailedGrouping //count
            },
            // rename operation was not completed or did not succeed
            new EventLogQueryParameters.EventFilter
            {
                EventId = 139,
                ProviderName = "Mup",
                Level = EventLogQueryParameters.Levels.Error,
                Grouping = DelayedWriteFailedGrouping //count
            },
            // creation operation was not completed or did not succeed
            new EventLogQueryParameters.EventFilter
            {
                EventId = 140,
                ProviderName = "Mup",
                Level = EventLogQueryParameters.Levels.Error,
                Grouping = DelayedWriteFailedGrouping //count
            },
            // volume shadow copy storage originated with one or more IO errors
            new EventLogQueryParameters.EventFilter
            {
                EventId = 57,
                ProviderName = "Ntfs",
                Level = EventLogQueryParameters.Levels.Error,
                Grouping = DelayedWriteFailedGrouping //count
            }
        };

        /// <summary>
        /// Suffixes for the four detail files SaveVmDetails writes into the entity folder; each
        /// file name is the stored value itself (sanitized for the two names) followed by one of
        /// these suffixes.
        /// </summary>
        private const string DetailsVmNameExtension = ".details.altj";
        private const string DetailsHostIdExtension = ".details_host.altj";
        private const string DetailsHostNameExtension = ".details_host_name.altj";
        private const string DetailsClusterIdExtension = ".details_cluster.altj";

        /// <summary>
        /// Read only by GetTrackedSize, for the backup location size calculation timeout.
        /// </summary>
        private IBackupControllerOptions _backupControllerOptions;

        /// <summary>
        /// Grouping key shared by the filters above and by the dictionary the query provider fills;
        /// ScanEventLog reads this key both for its trace line and for its return value.
        /// </summary>
        public const int DelayedWriteFailedGrouping = 1;

        public BackupControllerMilestoneProvider(IBackupControllerOptions backupControllerOptions)
        {
            _backupControllerOptions = backupControllerOptions;
        }

        /// <summary>
        /// Returns the backup location size computed by the helper, bounded by the configured
        /// calculation timeout.
        /// </summary>
        public long GetTrackedSize(Guid installationId, Inception inception)
        {
            return BackupLocationHelper.GetSafeBackupLocationSize(inception, installationId, _backupControllerOptions.BackupLocationSizeCalculationTimeout);
        }

        /// <summary>
        /// Forwards to the shared helper, which fills the total protected VM data size on the
        /// result using the history manager.
        /// </summary>
        public void PopulateTotalProtectedVmDataSizeInResult(global::Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult operationResult, IBackupHistoryManager historyManager)
        {
            OperationHelpers.PopulateTotalProtectedVmDataSizeInResult(operationResult, historyManager);
        }

        /// <summary>
        /// The decision is made entirely by the supplied delegate; this provider adds no checks of
        /// its own and passes the delegate's error message and last successful backup time straight
        /// back out.
        /// </summary>
        public bool AllowOperation(global::Lannoto.Vmb.SharedContracts.Data.Config.HostBase host, global::Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, global::Lannoto.Store.Contracts.VirtualMachineIdentifier vmEntity, BackupLocation primaryBackupLocation, BackupLocation secondaryBackupLocation, IStoreQueryOperation storeQueryOperation, out ErrorMessage mainErrorMessage, out DateTime lastSuccesfulBackupForTimezone, AllowOperationDelegateSbl allowOperationDelegate, DateTime? previousSuccessfulBackupVersion)
        {
            return allowOperationDelegate.Invoke(
                host,
                virtualMachine,
                vmEntity,
                primaryBackupLocation,
                secondaryBackupLocation,
                storeQueryOperation,
                out mainErrorMessage,
                out lastSuccesfulBackupForTimezone);
        }

        /// <summary>
        /// Looks for suspicious OS events since a start point and stores them for the job. Matches
        /// are traced, then inserted under the job ID into the OS events database in the
        /// verification folder. totalSuspiciousRecords receives their count, and the return value
        /// is the delayed-write-failed group count reported by the query provider.
        /// </summary>
        public uint ScanEventLog(IEventLogQueryProvider eventLogQueryProvider, global::Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult result, Job job, IOperativeOptions operativeOptions, IBackupHistoryManager backupHistoryManager, out long totalSuspiciousRecords)
        {
            Tracer.Info("Scanning event log", this, "ScanEventLog");

            // Fallback start point; it is replaced below only when a previous milestone qualifies,
            // so a first job or a failed history lookup scans from the job's operation time.
            var startDateTime = job.OperationTime;

            var previousMilestone = GetPreviousMilestoneToScanFrom(backupHistoryManager, result);

            if (previousMilestone == null)
            {
                Tracer.Info("Previous successful milestone entry is not available using Job OperationTime", this, "ScanEventLog");
            }
            else
            {
                startDateTime = previousMilestone.EndTime;
            }

            Tracer.Info("Scanning event logs from " + startDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"), this, "ScanEventLog");

            var parameters = new EventLogQueryParameters
            {
                EventFilters = SuspiciousEvents,
                DateFrom = startDateTime
            };

            IDictionary<int, uint> eventGrouping;
            // The provider fills eventGrouping with counts per grouping key; the records are
            // materialized once so they can be counted, traced and inserted without querying the
            // log again.
            var suspiciousEventRecords = eventLogQueryProvider.GetLogEvents(parameters, out eventGrouping).ToArray();

            if (suspiciousEventRecords.Any())
            {
                totalSuspiciousRecords = suspiciousEventRecords.Length;

                Tracer.Info($"Found {totalSuspiciousRecords} suspicious records, including {eventGrouping[DelayedWriteFailedGrouping]} delayed write failed records", this, "ScanEventLog");

                foreach (var @event in suspiciousEventRecords)
                {
                    Tracer.Info("Suspicious record: " + @event.ToXml(), this, "ScanEventLog");
                }

                var osEventDatabasePath = Paths.Combine(operativeOptions.VerificationFolder, FileAndFolderNames.OsEventsDbFilename);

                Tracer.Info("Saving records to " + osEventDatabasePath, this, "ScanEventLog");

                using (var eventLogDb = new EventsDatabase(osEventDatabasePath))
                {
                    // OpenOrCreate creates the database on first use and otherwise keeps earlier
                    // content, which is why every row carries the job ID.
                    eventLogDb.Open(FileMode.OpenOrCreate);

                    // All inserts run in one transaction that is committed only after the loop has
                    // added every record.
                    using (var unitOfWork = eventLogDb.StartTransaction())
                    {
                        foreach (var suspiciousEventRecord in suspiciousEventRecords)
                        {
                            eventLogDb.Insert(job.ID, suspiciousEventRecord);
                        }

                        unitOfWork.Commit();
                    }
                }

                Tracer.Info("Saved", this, "ScanEventLog");
            }
            else
            {
                // Zero is reported explicitly because the out parameter must be assigned on both
                // paths.
                totalSuspiciousRecords = 0;
                Tracer.Info("No suspicious records found", this, "ScanEventLog");
            }

            // Returned on both paths, so even with no matching records the caller gets the group
            // count the provider reported.
            return eventGrouping[DelayedWriteFailedGrouping];
        }

        /// <summary>
        /// Picks the history entry whose end time starts the event scan, or null so the caller
        /// falls back to the job time. After a successful job it reads two entries: the code treats
        /// the first as the latest entry and the last as the milestone. Otherwise it reads one
        /// entry, the milestone, and leaves the upper bound open. Any exception is traced as a
        /// warning and yields null.
        /// </summary>
        private BackupHistory GetPreviousMilestoneToScanFrom(IBackupHistoryManager backupHistoryManager, global::Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult result)
        {
            try
            {
                // Example: JobResult Success gives takeCount 2; entries [A, B] give latestEntry A
                // and milestone B, and the interim search runs between B's and A's version
                // timestamps. Any other result gives takeCount 1 and searches onward from the
                // single entry.
                var takeCount = result.JobResult == BaseResult.Success ? 2 : 1;
                // Null in this nullable list admits entries that carry no CDP history type
                // alongside the three milestone-like types.
                var cdpHistoryTypes = new CdpBackupHistoryType?[] { CdpBackupHistoryType.Milestone, CdpBackupHistoryType.MilestoneCommitted, CdpBackupHistoryType.CommittedCrash, null };


                List<BackupHistory> previousHistoryEntries = backupHistoryManager.GetLatestHistoryEntries(
                        topEntries: takeCount,
                        backupResult: BaseResult.Success,
                        historyTypes: cdpHistoryTypes
                    ).ToList();

                BackupHistory latestEntry = null;
                BackupHistory latestMilestoneEntry = null;

                if (takeCount == 2)
                {
                    // Anything other than exactly two entries ends the lookup with null, so the
                    // milestone dereferenced below is always set.
                    if (previousHistoryEntries.Count == 2)
                    {
                        latestEntry = previousHistoryEntries.First();
                        latestMilestoneEntry = previousHistoryEntries.Last();
                    }
                    else
                    {
                        // there is probably no relevent history entry for the first job
                        return null;
                    }
                }
                else if (takeCount == 1)
                {
                    if (previousHistoryEntries.Count == 1)
                    {
                        latestMilestoneEntry = previousHistoryEntries.First();
                    }
                    else
                    {
                        // there is probably no relevent history entry for the first job
                        return null;
                    }
                }


                // No committed milestone needed if we're scanning between "Interim milestone" and "Commited Interim milestone"
                CdpBackupHistoryType[] cdpTypes = new CdpBackupHistoryType[] { CdpBackupHistoryType.Interim };
                // The milestone is returned only if at least one Interim entry lies between it and
                // the latest entry, or after it when latestEntry is null and the upper bound is
                // open. With no interim versions the method returns null and the scan starts from
                // the job time.
                if (backupHistoryManager.GetEntriesBetween(latestMilestoneEntry.VersionTimestamp, latestEntry?.VersionTimestamp, historyTypes: cdpTypes).Any())
                {
                    return latestMilestoneEntry;
                }

                return null;
            }
            catch (Exception exception)
            {
                Tracer.Warn("Unable to get latest successful milestone from backup history", exception, this, "GetPreviousMilestoneToScanFrom");
            }
            return null;

        }

        /// <summary>
        /// Skips entirely when the caller requests an override or the free-space override file
        /// exists in the override folder's parent. Otherwise it estimates the required space and
        /// hands it, with the license edition, to the backup provider's own check.
        /// </summary>
        public void CheckFreeSpace(ExtendedStoreSourceDescriptor[] sourceDescriptors, bool freeSpaceOverride, IProfileFolderProvider profileFolderProvider, IBackupProvider backupProvider, LicenseKeyEdition licenseKeyEdition)
        {
            // we still need this to run in case the the user has a freeSpaceOverride file but no normal override
            if (freeSpaceOverride || FileOp.Exists(Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                // check free space override file in profile folder
                Tracer.Info("Skipping free space check due to override file", this, "CheckFreeSpace");
                return;
            }

            Tracer.Info("Checking free space on primary", this, "CheckFreeSpace");

            // Lenient estimate (incremental sources without exact change ranges are left out),
            // adjusted for compression, plus the free-space margin.
            var freeSpaceRequired = Estimate.StorageSpaceRequired(sourceDescriptors, lenient: true, adjustForComperssion: true, addLeeway: true);
            backupProvider.CheckFreeSpace(freeSpaceRequired, licenseKeyEdition);

            Tracer.Info("Done free space check on primary", this, "CheckFreeSpace");
        }

        /// <summary>
        /// Converts the settings to their dedup form, builds a cutoff-plus-GFS policy from them,
        /// and lets VmRetentionManager delete versions inside the open store session. The previous
        /// successful version and the cancellation token are passed through, and the whole step is
        /// traced as one region.
        /// </summary>
        public void PerformInlineRetentionSbl(EntityIdentifier entity, global::Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations.RetentionSettings retentionSettings, IStoreBackupSession storeBackupSession, IBackupHistoryManager backupHistoryManager, DateTime previousSuccessfulBackupVersion, CancellationToken cancellationToken)
        {
            using (Tracer.Region("Inline Retention", this, "PerformInlineRetentionSbl"))
            {
                Tracer.Info("Retention Settings:", retentionSettings, this, "PerformInlineRetentionSbl");

                var retentionPolicy = new CutoffAndGfsRetentionPolicy(retentionSettings.ToDedup());

                Tracer.Info("Performing Sbl retention", this, "PerformInlineRetentionSbl");

                VmRetentionManager.InlineDeleteBackupVersions(storeBackupSession, retentionPolicy, backupHistoryManager, previousSuccessfulBackupVersion, cancellationToken: cancellationToken);
            }
        }

        /// <summary>
        /// Adds the sizes of every successful Interim entry recorded since the latest successful
        /// milestone-like entry onto the given entry, in memory only; persisting the changed entry
        /// is left to the caller. When no milestone-like entry is found, the entry is left
        /// unchanged.
        /// </summary>
        public void AccumulateBackupHistoryEntryStatistics(BackupHistory backupHistoryEntry, IBackupHistoryManager backupHistoryManager)
        {
            Tracer.Info("Finding previous milestone", this, "AccumulateBackupHistoryEntryStatistics");

            var cdpHistoryTypes = new CdpBackupHistoryType?[] { CdpBackupHistoryType.Milestone, CdpBackupHistoryType.MilestoneCommitted, CdpBackupHistoryType.CommittedCrash, null };
            // Only the newest successful entry of these types is wanted; SingleOrDefault turns an
            // empty result into null, which ends the method below.
            var previousEntry = backupHistoryManager.GetLatestHistoryEntries(
                    topEntries: 1, 
                    backupResult: BaseResult.Success, 
                    historyTypes: cdpHistoryTypes
                ).SingleOrDefault();

            if (previousEntry == null)
            {
                Tracer.Info("Milestone not found", this, "AccumulateBackupHistoryEntryStatistics");
                return;
            }

            Tracer.Info($"Before:  D:{backupHistoryEntry.DeltaSize,15} T:{backupHistoryEntry.TransmittedSize,15} U:{backupHistoryEntry.UncompressedWrittenData,15}", this, "AccumulateBackupHistoryEntryStatistics");
            Tracer.Info("Finding entries since milestone version " + previousEntry.VersionTimestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + " (Operation " + previousEntry.OperationTimestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + ")", this, "AccumulateBackupHistoryEntryStatistics");

            CdpBackupHistoryType[] cdpTypes = new CdpBackupHistoryType[] { CdpBackupHistoryType.Interim };
            // Null is passed as the upper bound, so the range is limited only by the milestone's
            // version timestamp and the Interim type.
            var intermediateRecords = backupHistoryManager.GetEntriesBetween(previousEntry.VersionTimestamp, mostRecentVersionTime: null, backupResult:BaseResult.Success, historyTypes: cdpTypes);

            long accumulatedDeltaSize = 0, accumulatedTransmittedSize = 0, accumulatedUncompressedWrittenData = 0;

            foreach (var intermediateRecord in intermediateRecords)
            {
                Tracer.Info("Accumulating interim version " + intermediateRecord.VersionTimestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + " (Operation " + intermediateRecord.OperationTimestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + ")", this, "AccumulateBackupHistoryEntryStatistics");
                Tracer.Info($"Interim: D:{intermediateRecord.DeltaSize,15} T:{intermediateRecord.TransmittedSize,15} U:{intermediateRecord.UncompressedWrittenData,15}", this, "AccumulateBackupHistoryEntryStatistics");

                accumulatedDeltaSize += intermediateRecord.DeltaSize;
                accumulatedTransmittedSize += intermediateRecord.TransmittedSize;
                accumulatedUncompressedWrittenData += intermediateRecord.UncompressedWrittenData;
            }

            // Example: interim entries with DeltaSize 10 and 20 added to an entry holding 5 leave
            // DeltaSize at 35; the transmitted and uncompressed sizes are summed the same way.
            backupHistoryEntry.DeltaSize += accumulatedDeltaSize;
            backupHistoryEntry.TransmittedSize += accumulatedTransmittedSize;
            backupHistoryEntry.UncompressedWrittenData += accumulatedUncompressedWrittenData;
            Tracer.Info($"After:   D:{backupHistoryEntry.DeltaSize,15} T:{backupHistoryEntry.TransmittedSize,15} U:{backupHistoryEntry.UncompressedWrittenData,15}", this, "AccumulateBackupHistoryEntryStatistics");
        }

        /// <summary>
        /// Throws when AllowedOperationProvider reports the host type and OS combination as
        /// unsupported.
        /// </summary>
        public void CheckHostOs(HostType hostType, global::Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType hostOsType)
        {
            if (!AllowedOperationProvider.SupportedHostVersions(hostType, hostOsType))
            {
                Tracer.Info($"Unsupported OS for Backup: {hostOsType}", this, "CheckHostOs");
                // The message is an error code and the OS type joined by the "|^|" separator
                // rather than readable text.
                throw new Exception($"ALTERR_JOBBATCHER_007|^|{hostOsType.ToString()}");
            }
        }

        /// <summary>
        /// Writes the VM name, cluster ID, host ID and host name into the entity folder as four
        /// files. The two names pass through SanitizeFilename before forming a file name, while the
        /// IDs are used as they are. Any exception is traced as a warning and not rethrown, so one
        /// failed write skips the remaining ones without reaching the caller.
        /// </summary>
        public void SaveVmDetails(Store.Contracts.Interfaces.ILocalFolderCache localFolderCache, string vmName, string vmClusterId, string vmHostId, string vmHostName)
        {
            try
            {
                // The VM name is both the stored data and, once sanitized, the stem of the file
                // name.
                localFolderCache.SaveDataToEntityFolder(vmName, Lannoto.Store.Foundation.Providers.Utils.OperationHelpers.SanitizeFilename(vmName) + DetailsVmNameExtension);
                localFolderCache.SaveDataToEntityFolder(vmClusterId, vmClusterId + DetailsClusterIdExtension);
                localFolderCache.SaveDataToEntityFolder(vmHostId, vmHostId + DetailsHostIdExtension);
                localFolderCache.SaveDataToEntityFolder(vmHostName, Lannoto.Store.Foundation.Providers.Utils.OperationHelpers.SanitizeFilename(vmHostName) + DetailsHostNameExtension);
            }
            catch (Exception exception)
            {
                Tracer.Warn("Failed to save vm details", exception, this, "SaveVmDetails");
            }
        }
    }
}
