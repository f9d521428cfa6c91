/*
 * Runs retention cleanup across every realm of one backup location and reports whether any warning
 * came up. StartRetention first builds a StaleRealmEntitiesCollection: it lists realms, runs
 * start-from-scratch checks, drops realms whose encryption does not match, reads each entity's
 * last successful milestone and retention file date, and reconciles the last successful backup of
 * entities found in several realms. Next, each realm in shuffled order has its partially deleted
 * entities and then its stale entities processed. Then each realm runs a store cleanup inside a
 * maintenance session, sequentially or on parallel tasks that drain one shared queue. Warnings go
 * through a callback and a shared flag; realm failures are collected and rethrown at the end.
 */
using Lannoto.Base.Errors;
using Lannoto.Providers.Deduplication.Providers.Retention;
using Lannoto.Common.Castle;
using Lannoto.Common.Core;
using Lannoto.Common.Encryption;
using static Lannoto.Common.Error.Extensions;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Deduplication.Retention.Data;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Controllers.CdpLocalControllers;
using Lannoto.Providers.Controllers.Common.Contracts.Maintenance;
using Lannoto.Providers.Controllers.Common.Operations;
using Lannoto.Providers.Controllers.Common.Progress;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.SblStore.Helper;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Operations.Maintenance;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using MoreLinq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.ExceptionServices;
using TraceLevel = Lannoto.Common.Tracing.TraceLevel;


namespace Lannoto.Providers.Controllers.Common.Operations
{
    /// <summary>
    /// Retention policy with additional free space functionality
    /// </summary>
    public class RetentionCleanupOperation : RetentionBaseOperation
    {
        /// <summary>
        /// Supplies the cleanup location, root folder and encryption keys passed to the base class,
        /// the per-VM retention settings used for stale entities, and the flag that turns on data
        /// verification in maintenance sessions.
        /// </summary>
        private readonly RetentionCleanupParameters _retentionCleanupParameters;
        /// <summary>
        /// RealmDegreeOfParallelism sets how many tasks share the realm queue when parallel
        /// processing is allowed.
        /// </summary>
        private readonly IRetentionCleanupControllerOptions _retentionCleanupControllerOptions;
        /// <summary>
        /// Builds a start-from-scratch provider for a location descriptor; CheckStartFromScratch
        /// asks for a new provider on every call.
        /// </summary>
        private readonly Func<LocationOperationDescriptor, CancellationToken, IStartFromScratchProvider> _getStartFromScratchProviderFunc;
        
        /// <summary>
        /// Receives every warning this operation raises: realm locked by another cleanup, bad
        /// blocks found during data verification, and failed stale entities. It can be called from
        /// several realm tasks.
        /// </summary>
        private readonly Action<ErrorMessage> _addErrorMessage;

        /// <summary>
        /// Only ever set to true, never reset, and returned by StartRetention. It collects warnings
        /// from the entity phase and from every realm's cleanup.
        /// </summary>
        private bool _warningIcon;

        /// <summary>
        /// Filled by PerformRetentionCleanup, possibly from several tasks at once, hence the
        /// concurrent bag; GetAffectedEntities returns a snapshot of it.
        /// </summary>
        private ConcurrentBag<AffectedEntity> _affectedEntities;

        /// <summary>
        /// Holds the latest cleanup summary per realm id, written by the progress reporter callback
        /// and traced once all realms are done.
        /// </summary>
        private readonly MaintenanceOperationProgressStatus _operationProgressStatus;

        /// <summary>
        /// Cleans up the parameters' location under its root folder, with every encryption key the
        /// parameters list.
        /// </summary>
        public RetentionCleanupOperation(Lannoto.Vmb.SharedContracts.Data.Jobs.Job job,
                                         Lannoto.Vmb.SharedContracts.Data.Config.SblStoreServiceDetails storeServiceDetails,
                                         RetentionCleanupParameters retentionCleanupParameters,
                                         IRetentionCleanupControllerOptions retentionCleanupControllerOptions,
                                         Func<LocationOperationDescriptor, CancellationToken, IStartFromScratchProvider> getStartFromScratchProviderFunc,
                                         Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager>
                                             getIBackupHistoryManagerInstanceSbl,
                                         string tempFolderPath,
                                         Action<ErrorMessage> addErrorMessage,
                                         CancellationToken cancellationToken)
            : base(job, storeServiceDetails, Lannoto.Providers.SblStore.Mappers.BackupLocationMapper.ToSblBackupLocation(retentionCleanupParameters.CleanupLocation),
                getIBackupHistoryManagerInstanceSbl, retentionCleanupParameters.AllEncryptionKeys, tempFolderPath,
                retentionCleanupParameters.RootFolderName, cancellationToken)
        {
            _retentionCleanupParameters = retentionCleanupParameters;
            _retentionCleanupControllerOptions = retentionCleanupControllerOptions;
            _getStartFromScratchProviderFunc = getStartFromScratchProviderFunc;
            _addErrorMessage = addErrorMessage;
            // Starts empty for each operation, so GetAffectedEntities only reports entities
            // touched by this instance.
            _affectedEntities = new ConcurrentBag<AffectedEntity>();
            _operationProgressStatus = new MaintenanceOperationProgressStatus();
        }

        /// <summary>
        /// Location types for which realms may be cleaned on several tasks at once; any other type
        /// always runs realms one after another.
        /// </summary>
        private static readonly BackupLocationType[] AllowConcurrentRealmsForLocationTypes =
        {
            BackupLocationType.Local,
            BackupLocationType.Lannoto
        };

        #region [Start Retention]

        /// <summary>
        /// Asks the start-from-scratch provider to check the location under a
        /// BackupLocationManagement session. A ResetException becomes an InvalidOperationException,
        /// so a triggered start-from-scratch fails the collection phase and therefore the whole
        /// retention run.
        /// </summary>
        private void CheckStartFromScratch(StartFromScratchStatusParameters startFromScratchParams,
            RealmDetails realmDetails = null)
        {
            // For VasRemoteSFS no key is needed and realmDetails may be null. For any other reason
            // the realm is required, and its KeyCheckValue selects the key. For example, the
            // SuspectedTimeJump check passes the realm, while the location-wide check passes none.
            var encryptionKey = startFromScratchParams.Reason != ResetBackupReason.VasRemoteSFS
                ? GetEncryptionKey((realmDetails ?? throw new ArgumentNullException(nameof(realmDetails))).KeyCheckValue)
                : null;

            var locationOperationDescriptor = new LocationOperationDescriptor(_jobId, _job.StoreAuthToken,
                _job.OperationTimeUtc, SessionType.BackupLocationManagement, _sblBackupLocation, _rootFolderName,
                encryptionKey, allowSignatureVerificationBypass: false,
                storeServiceIpOverride: _storeServiceDetails.Address);

            try
            {
                _getStartFromScratchProviderFunc(locationOperationDescriptor, _cancellationToken)
                    .CheckSFS(startFromScratchParams);
            }
            catch (ResetException ex)
            {
                Tracer.Error("Got reset exception when performing retention cleanup for PPF, switching exception", ex);
                // Here ResetException corresponds to SFS for PPF case. In this case we need to fail the Retention Cleanup (currently this
                // scenario happens during storage optimization job when the PPF has been deleted)
                throw new InvalidOperationException("Cannot perform retention cleanup if SFS was triggered");
            }
        }

        /// <summary>
        /// Partially deleted entities must be handled first: that step sets SkipStaleRetention on
        /// the entities it acted on before the same collection is passed to stale processing.
        /// </summary>
        private void PerformEntityRetention(RealmDetails realmDetails,
            StaleRealmEntitiesCollection realmsEntitiesCollection)
        {
            ProcessPartiallyDeletedEntities(realmDetails, realmsEntitiesCollection);
            ProcessStaleEntities(realmDetails, realmsEntitiesCollection,
                _retentionCleanupParameters.VmsRetentionSettings);
        }
        /// <summary>
        /// Returns true if any warning was raised. Throws if any realm failed with something other
        /// than a FaultException. checkAbortRequested is called at the start of each realm's
        /// cleanup, and an exception from it is handled like any other realm failure.
        /// </summary>
        public bool StartRetention(Action checkAbortRequested)
        {
            // Exceptions from the collection phase are not caught here, so no realm is processed
            // when it fails.
            var realmsEntitiesCollection = GetRealmsAndEntitiesCollection();
            var errors = new ConcurrentBag<ExceptionDispatchInfo>();
            var cumulativeTicks = 0L;
            // MoreLinq's Shuffle randomises realm order on each run; both the entity phase and the
            // queue use this same order.
            var allRealms = realmsEntitiesCollection.RealmsToProcess.Shuffle().ToArray();

            Tracer.Info(
                $"Performing retention cleanup on {allRealms.Length} realms {(allRealms.Length > 1 ? ", shuffled sequence follows" : string.Empty)}",
                allRealms.Length > 1 ? allRealms : null);

            using (Tracer.Region("Processing stale and partially deleted entities"))
            {
                // The entity phase runs sequentially for all realms before any cleanup session
                // starts. An exception here is not caught and ends StartRetention.
                foreach (var realmDetails in allRealms)
                {
                    PerformEntityRetention(realmDetails, realmsEntitiesCollection);
                }
            }

            // Starts at -1 so the first Interlocked.Increment yields 0, giving slices the numbers
            // 0, 1, 2 and so on, in dequeue order across all tasks.
            var realmSequence = -1;
            // Shared by all workers. TryDequeue hands each realm to exactly one worker, so no
            // realm is cleaned twice.
            var realmDetailsQueue = new ConcurrentQueue<RealmDetails>(allRealms);
            // Worker loop used by both the sequential and parallel paths: it takes realms until
            // the queue is empty and traces each one in its own slice trace source.
            void ProcessRealms()
            {
                while (realmDetailsQueue.TryDequeue(out var realmDetails))
                {
                    Tracer.Info($"Begin processing realm: {realmDetails.RealmId}");
                    // The slice result starts as Aborted and is replaced by the result
                    // ProcessRealm returns.
                    var realmOperationSlice = new RealmOperationSlice(_job, (uint) Interlocked.Increment(ref realmSequence), realmDetails.RealmId, BaseResult.Aborted);
                    var sw = Stopwatch.StartNew();
                    using (var sliceTraceSource = SliceTraceManager.CreateOperationSliceTraceSource(realmOperationSlice))
                    using (new ScopedTraceSource(sliceTraceSource))
                    {
                        SliceTraceManager.TraceSliceInfo(realmOperationSlice, this);

                        // ProcessRealm catches every exception, so a failing realm does not stop
                        // this loop from taking the next realm.
                        var (baseResult, totalWarning) = ProcessRealm(realmDetails, checkAbortRequested, errors);

                        realmOperationSlice.SliceResult = baseResult;
                        realmOperationSlice.HasWarnings = totalWarning;
                    }
                    sw.Stop();
                    // Adds atomically because several workers add their own realm durations to the
                    // same total.
                    Interlocked.Add(ref cumulativeTicks, sw.Elapsed.Ticks);
                    Tracer.Info($"End processing realm: {realmDetails.RealmId}", new Dictionary<string, object>()
                    {
                        ["Result"] = realmOperationSlice.SliceResult,
                        ["With Warnings"] = realmOperationSlice.HasWarnings,
                        ["Duration"] = $"{sw.Elapsed} ({sw.Elapsed.FormatTimeSpanAsHumanReadable()})"
                    });
                }
            }

            // Realms run in parallel only when there is more than one realm, the location type is
            // Disk or Lannoto, and RealmDegreeOfParallelism is above 1. Every other case runs on
            // the calling thread through the same queue loop.
            if (allRealms.Length == 1 || !AllowConcurrentRealmsForLocationTypes.Contains(_sblBackupLocation.BackupLocationType) ||
                _retentionCleanupControllerOptions.RealmDegreeOfParallelism <= 1)
            {
                Tracer.Debug("Processing realms sequentially");
                ProcessRealms();
            }
            else if (allRealms.Length > 1)
            {
                // One task per degree of parallelism, even if there are fewer realms. With 3
                // realms and a degree of 8, five tasks find the queue empty and end at once. With
                // zero realms, an allowed type and a degree above 1, neither branch runs, and
                // there is nothing to do.
                var realmProcessingTasks =
                    new Task[_retentionCleanupControllerOptions.RealmDegreeOfParallelism];

                Tracer.Debug($"Processing realms with concurrency {realmProcessingTasks.Length}");

                var sw = Stopwatch.StartNew();
                for (var i = 0; i < realmProcessingTasks.Length; i++)
                {
                    // LongRunning hints that each worker gets its own thread instead of a pool
                    // thread, since a realm's cleanup can hold it for a long time.
                    realmProcessingTasks[i] = new Task(ProcessRealms, TaskCreationOptions.LongRunning);
                    realmProcessingTasks[i].Start();
                }
                Tracer.Trace("Waiting for realms to be processed");
                // Realm failures are collected in errors inside ProcessRealm instead of faulting
                // the tasks, so WaitAll normally returns once the queue is drained.
                Task.WaitAll(realmProcessingTasks);
                sw.Stop();
                var cumulativeElapsed = new TimeSpan(cumulativeTicks);
                // Time saved by running in parallel. For example, 4 realms of 10 minutes each on 4
                // tasks take 10 minutes of wall time against 40 minutes cumulative, a saving of 30
                // minutes.
                var savings = new TimeSpan(cumulativeTicks - sw.Elapsed.Ticks);
                Tracer.Trace("All realms were processed", new Dictionary<string, object>
                {
                    ["Realm count"] = allRealms.Length,
                    ["Actual duration"] = $"{sw.Elapsed} ({sw.Elapsed.FormatTimeSpanAsHumanReadable()})",
                    ["Cumulative duration"] = $"{cumulativeElapsed} ({cumulativeElapsed.FormatTimeSpanAsHumanReadable()})",
                    ["Savings"] = $"{savings} ({savings.FormatTimeSpanAsHumanReadable()})",
                });
            }

            try
            {
                // The summary trace is wrapped in an empty catch so a tracing failure cannot stop
                // errors from being rethrown or the warning flag from being returned.
                Tracer.Info("Performed retention cleanup on all realms. Summary:", _operationProgressStatus);
            }
            catch { }

            if (errors.Any())
            {
                // A single error is rethrown with its original stack trace kept. Several errors
                // are wrapped in an AggregateException; each carries its RealmId in Data.
                if (errors.Count == 1)
                {
                    errors.First().Throw();
                }
                else
                {
                    throw new AggregateException(errors.Select(edi => edi.SourceException));
                }
            }

            // Also true when only the entity phase or a locked realm raised a warning.
            return _warningIcon;
        }

        /// <summary>
        /// Returns Success with the cleanup's warning flag. On any exception it returns
        /// RanWithExceptionWarnings with false. A FaultException among the exceptions that ex.All()
        /// yields counts as a lock held by another cleanup and becomes a warning; any other
        /// exception is collected for StartRetention to rethrow.
        /// </summary>
        private (BaseResult result, bool totalWarning) ProcessRealm(RealmDetails realmDetails, Action checkAbortRequested, ConcurrentBag<ExceptionDispatchInfo> errors)
        {
            Tracer.Info($"Begin processing realm: {realmDetails.RealmId}");

            try
            {
                checkAbortRequested();
                var totalWarning = PerformRetentionCleanup(realmDetails);
                Tracer.Info($"End processing realm: {realmDetails.RealmId}");
                return (BaseResult.Success, totalWarning);
            }
            catch (Exception ex)
            {
                // A FaultException is deliberately not added to errors, so a realm locked by
                // another cleanup never makes StartRetention throw.
                var faultExceptions = ex.All().Where(e => e is FaultException);
                if (faultExceptions.Any())
                {
                    Tracer.Warn($"Failed processing realm: {realmDetails.RealmId}, it is locked by another retention cleanup process",
                        faultExceptions.First());

                    var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                       new Exception("ALTERR_RETENTIONCLEANUPCONTROLLER_011"), _job.ID, ErrorMessageOperationType.RetentionError,
                       ErrorMessageSeverity.Warning);

                    _addErrorMessage(errorMessage);
                    _warningIcon = true;
                }
                else
                {
                    Tracer.Warn($"Failed processing realm: {realmDetails.RealmId}", ex);
                    // Tags the exception so that, once aggregated, each failure can be traced back
                    // to its realm.
                    ex.Data["RealmId"] = realmDetails.RealmId;
                    errors.Add(ExceptionDispatchInfo.Capture(ex));
                }

                // The warning flag is false even when the locked-realm path has set _warningIcon,
                // so the slice's HasWarnings does not show that warning.
                return (BaseResult.RanWithExceptionWarnings, false);
            }
        }

        /// <returns>Affected entities</returns>
        public IList<AffectedEntity> GetAffectedEntities()
        {
            // Returns a copy, so entities added later are not included; the bag gives no order.
            return _affectedEntities.ToArray();
        }

        /// <summary>
        /// Fills name, host name and host id for each entity from its VM info file, reading all of
        /// them through one store query operation. A failure for one entity is traced and leaves
        /// that entity's fields unchanged. The outer catch covers creating the query operation, so
        /// this method never throws.
        /// </summary>
        private void PopulateAffectedEntitiesExtraInfo(IList<AffectedEntity> affectedEntitiesPerRealm)
        {
            // fills name and hostname from vminfofile
            try
            {
                // No query operation is opened when the realm reported no affected entities.
                if (affectedEntitiesPerRealm.Count() > 0)
                {
                    using (var storeQueryOperationWrapper = _sblInception.CreateStoreQueryOperation())
                    {
                        foreach (var affectedEntity in affectedEntitiesPerRealm)
                        {
                            try
                            {
                                var vmInfoFile = SblCustomFilesHelper.GetVirtualMachineInfoFile(storeQueryOperationWrapper.Component, affectedEntity.Entity, _cancellationToken);

                                affectedEntity.EntityName = vmInfoFile.VirtualMachineName;
                                affectedEntity.HostName = vmInfoFile.HostName;
                                affectedEntity.HostId = vmInfoFile.HostId;
                            }
                            catch (Exception exc)
                            {
                                Tracer.Error($"Failed to get affected entity for {affectedEntity.Entity} extra information", exc);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Tracer.Error($"Failed to populate affected entity extra information", exc);
            }
        }

        /// <summary>
        /// Opens a maintenance session for one realm with that realm's key, runs the store's
        /// retention cleanup, records warnings and affected entities, and then removes leftover
        /// files. It returns true only when the cleanup result reported warnings; an exception
        /// stored in the result is rethrown for ProcessRealm to handle.
        /// </summary>
        private bool PerformRetentionCleanup(RealmDetails realmDetails)
        {
            Tracer.Info($"Performing retention cleanup on realm {realmDetails.RealmId}");
            var warnIcon = false;
            var instanceDescriptor = new MaintenanceSessionOperationDescriptor(_jobId, _job.StoreAuthToken,
                _job.OperationTimeUtc, _sblBackupLocation, realmDetails.RealmId, realmDetails.EntityType,
                _retentionCleanupParameters.RootFolderName,
                GetEncryptionKey(realmDetails.KeyCheckValue),
                allowSignatureVerificationBypass: false,
                executeDataVerification: _retentionCleanupParameters.BackupHealthMonitorEnabled,
                storeServiceIpOverride: _storeServiceDetails.Address);

            using (var sessionWrapper = _sblInception.StartMaintenanceSession(instanceDescriptor, _cancellationToken))
            {
                // The progress reporter is declared after the cleanup manager, so it is disposed
                // first. Its callback reads the manager's summary and stores it per realm.
                using (var retentionCleanupSessionWrapper = _sblInception.CreateRetentionCleanup())
                using (new SimpleProgressReporter<IMaintenanceOperationSummary>(TimeSpan.FromHours(1), 1,
                    () => GetRetentionCleanupSummary(retentionCleanupSessionWrapper.Component), this))
                {
                    var retentionCleanupResult = retentionCleanupSessionWrapper.Component.PerformRetentionCleanup();

                    Tracer.Info($"Performed retention cleanup on realm {realmDetails.RealmId}. Result:", retentionCleanupResult);

                    // Warnings in the result are reported as bad blocks found during data
                    // verification. They set both this realm's flag and the shared one.
                    if (retentionCleanupResult.HasWarnings)
                    {
                        var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                            new Exception("During data verification, some bad blocks were encountered."), _job.ID, ErrorMessageOperationType.DataVerificationError,
                            ErrorMessageSeverity.Warning);
                        _addErrorMessage(errorMessage);
                        warnIcon = true;
                        _warningIcon = true;
                    }

                    // Affected entities are recorded before the result's exception is rethrown, so
                    // a cleanup that ended with an exception still reports the entities it
                    // touched.
                    var affectedEntitiesPerRealm = retentionCleanupResult.AffectedEntities;

                    PopulateAffectedEntitiesExtraInfo(affectedEntitiesPerRealm);

                    foreach (var entity in affectedEntitiesPerRealm)
                    {
                        _affectedEntities.Add(entity);
                    }

                    // Rethrowing here skips CleanupFiles, and ProcessRealm turns the exception
                    // into a realm failure.
                    retentionCleanupResult.Exception?.Throw();

                    try
                    {
                        Tracer.Info($"Cleaning up files for realm {realmDetails.RealmId}");
                        // A failure to clean up files is only traced; the realm still counts as a
                        // success.
                        retentionCleanupSessionWrapper.Component.CleanupFiles();
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warn("Failed to cleanup files", ex);
                    }
                }
            }

            return warnIcon;
        }

        /// <summary>
        /// Returns the manager's current summary and stores it as the latest one for its realm,
        /// replacing the previous entry.
        /// </summary>
        private IMaintenanceOperationSummary GetRetentionCleanupSummary(IStoreRetentionCleanupManager retentionCleanupManager)
        {
            var operationSummary = retentionCleanupManager.OperationSummary;
            _operationProgressStatus[operationSummary.RealmId] = operationSummary;
            return operationSummary;
        }

        /// <summary>
        /// Collects the realms to process and, for each one, every entity with its last successful
        /// milestone and retention file date. It then reconciles entities that appear in more than
        /// one realm. Any start-from-scratch check or reconciliation failure propagates.
        /// </summary>
        private StaleRealmEntitiesCollection GetRealmsAndEntitiesCollection()
        {
            var entitiesToProcess = new List<StaleEntityDetails>();
            var realmsToProcess = new List<RealmDetails>();
            var realmsToProcessNoFilter = ListRealms();

            // The location-wide check runs once, and only if at least one realm exists, before any
            // realm is filtered out.
            if (realmsToProcessNoFilter.Any())
            {
                // perform sfs for PPF, this should take care of a relatively rare scenario where
                // the NT is off, the machine goes down, the PPF is deleted, and then the NT becomes on again.
                // Although retention cleanup can be aware of this PPF existing and being wrong, other operations working
                // against the backup location might not.
                CheckStartFromScratch(new StartFromScratchStatusParameters()
                {
                    Reason = ResetBackupReason.VasRemoteSFS,
                    InstallationId = _storeServiceDetails.InstallationId
                });
            }

            foreach (var realm in realmsToProcessNoFilter)
            {
                // A skipped realm adds no entities and is left out of realmsToProcess, so neither
                // the entity phase nor the cleanup touches it.
                if (ShouldSkipRealm(realm, out var reason))
                {
                    Tracer.Info($"Skipping realm: {realm.RealmId}. Reason: {reason}");
                    continue;
                }

                // A per-realm check with the realm's own key; a reset here aborts the whole
                // collection.
                CheckStartFromScratch(new StartFromScratchStatusParameters()
                {
                    Reason = ResetBackupReason.SuspectedTimeJump,
                    RealmId = realm.RealmId,
                    InstallationId = realm.InstallationId
                }, realm);

                realmsToProcess.Add(realm);

                using (var storeQueryOperationWrapper = GetIStoreQueryOperationWrapper(realm, true))
                {
                    var storeQueryOperation = storeQueryOperationWrapper.Component;
                    var entities = storeQueryOperation.GetAllEntitesWithinRealm();

                    // Each entity costs two store reads: its last successful milestone, which is
                    // null when no backup info is returned, and its retention file date, which is
                    // null when the file is missing or unreadable.
                    foreach (var entity in entities.ToArray())
                    {
                        var lastSuccessfulMilestone = storeQueryOperation.GetLastSuccessfulBackupInfo(entity, _cancellationToken)?.LastSuccessfulMilestone;
                        var retentionFileVersion = GetRetentionFileVersion(storeQueryOperation, entity, realm.RealmId);

                        var entitydetail = new StaleEntityDetails(entity, realm, lastSuccessfulMilestone, retentionFileVersion);
                        entitiesToProcess.Add(entitydetail);
                    }
                }
            }

            // Only entities present in more than one realm end up in groupedEntities.
            SetLastSuccessfulBackupAcrossRealms(entitiesToProcess, out var groupedEntities);

            return new StaleRealmEntitiesCollection(entitiesToProcess, groupedEntities, realmsToProcess);
        }

        /// <summary>
        /// Realms are skipped only when the location enforces an encryption key and the realm
        /// either does not use Aes256 or uses a key missing from EncryptionKeys; otherwise every
        /// realm is kept and reason is null.
        /// </summary>
        private bool ShouldSkipRealm(RealmDetails realm, out string reason)
        {
            if (BackupLocationHelper.ShouldEnforceEncKey(_sblBackupLocation))
            {
                if (realm.EncryptionAlgo != EncryptionAlgorithm.Aes256)
                {
                    reason = $"Unexpected encryption algorithm {realm.EncryptionAlgo}";
                    return true;
                }

                if (!EncryptionKeys.ContainsEncryptionKey(realm.KeyCheckValue))
                {
                    reason = $"Encryption key not found (KCV: {realm.KeyCheckValue})";
                    return true;
                }
            }
            
            reason = null;
            return false;
        }

        /// <summary>
        /// For each entity found in several realms, takes the entry with the latest
        /// ApproximateLastSuccessful and reads that realm's actual last milestone. For example, an
        /// entity in realm A at 10:00 and realm B at 12:00 is checked in B. If the actual time is
        /// 12:00, both entries get 12:00 as LastSuccessfulAcrossRealms. If it is 11:00, the group
        /// is dropped until the next run. If it is 13:00, an InvalidOperationException ends the
        /// collection.
        /// </summary>
        private void SetLastSuccessfulBackupAcrossRealms(List<StaleEntityDetails> entityList, out IList<IGrouping<EntityIdentifier, StaleEntityDetails>> groupedEntities)
        {
            groupedEntities = entityList
                .GroupBy(entityDetails => entityDetails.Entity)
                .Where(g => g.Count() > 1)
                .ToList();

            var groupsToRemove = new List<IGrouping<EntityIdentifier, StaleEntityDetails>>();
            foreach (var group in groupedEntities)
            {
                var details = group.OrderByDescending(e => e.ApproximateLastSuccessful).First();
                DateTime? actualLastSuccessfulBackup = GetLastSuccessfulBackup(details, milestoneOnly: true);

                // An entity being deleted keeps its group, but LastSuccessfulAcrossRealms stays
                // unset on all of its entries.
                if (!actualLastSuccessfulBackup.HasValue)
                {
                    Tracer.Warn($"Entity {details.Entity} is being deleted from realm {details.RealmDetails.RealmId}, " +
                        $"and will not be processed by stale retention for that realm");
                    continue;
                }

                if (details.ApproximateLastSuccessful < actualLastSuccessfulBackup)
                {
                    throw new InvalidOperationException($"Backup data failed to update correctly for entity: {details}");
                }

                if (details.ApproximateLastSuccessful > actualLastSuccessfulBackup)
                {
                    // don't touch this entity now, and wait for another run of rentionCleanup
                    Tracer.Warn($"Stale entity for: {details.Entity} is skipped. It will processed in the next retention.");
                    groupsToRemove.Add(group);
                    continue;
                }

                foreach (var entity in group)
                {
                    entity.LastSuccessfulAcrossRealms = actualLastSuccessfulBackup;
                }
            }

            // Groups are removed after the loop because the list cannot change while it is being
            // enumerated.
            foreach (var groupedItemsToRemove in groupsToRemove)
            {
                groupedEntities.Remove(groupedItemsToRemove);
            }
        }

        /// <summary>
        /// Loads the entity's backup history from its realm into the temp folder and returns the
        /// timestamp of the newest entry, limited to milestone types when milestoneOnly is set. It
        /// returns null while the entity's deletion is in progress. Single throws if no matching
        /// entry exists.
        /// </summary>
        private DateTime? GetLastSuccessfulBackup(StaleEntityDetails entityDetails, bool milestoneOnly = true)
        {
            IBackupHistoryManager backupHistoryManager;
            using (var storeQueryOperationWrapper = GetIStoreQueryOperationWrapper(entityDetails.RealmDetails, true))
            {
                backupHistoryManager = GetIBackupHistoryManagerInstanceSbl(storeQueryOperationWrapper.Component, entityDetails.Entity, _tempFolderPath, "BackupData.altdb", _cancellationToken);
                backupHistoryManager.GetOrCreateBackupData(_cancellationToken);

                if (backupHistoryManager.IsDeleteEntityInProgress())
                    return null;

                var requiredHistoryTypes = milestoneOnly ? new CdpBackupHistoryType?[]
                    {
                        CdpBackupHistoryType.Milestone, CdpBackupHistoryType.MilestonePlus,
                        CdpBackupHistoryType.MilestoneUpload
                    } : null;

                return backupHistoryManager
                    .GetLatestHistoryEntries(1,
                        filter: requiredHistoryTypes)
                    .Single()
                    .VersionTimestamp;
            }
        }

        /// <summary>
        /// Runs stale-entity retention for one realm. The manager gets the collection for all
        /// realms plus this realm's key. Each failed entity it reports becomes a separate warning
        /// message, and any failure sets the shared warning flag.
        /// </summary>
        private void ProcessStaleEntities(RealmDetails realmDetails,
            StaleRealmEntitiesCollection realmsCollection,
            Dictionary<string, RetentionSettings> vmsRetentionSettings)
        {
            Tracer.Info($"Processing realm {realmDetails.RealmId} stale entities");

            using (var storeQueryOperationWrapper = GetIStoreQueryOperationWrapper(realmDetails, true))
            {
                // The "S" temp folder is wiped and recreated for each realm, so nothing carries
                // over between realms.
                var tempFolderPath = GetEmptyTempFolder("S");

                var retentionManager = new StaleEntitiesRetentionManager(_sblInception,
                    storeQueryOperationWrapper.Component, realmsCollection, vmsRetentionSettings,
                    GetIBackupHistoryManagerInstanceSbl, tempFolderPath, GetEncryptionKey(realmDetails.KeyCheckValue),
                    _storeServiceDetails);

                var errorMessages = retentionManager.ProcessStaleEntities(_job, _sblBackupLocation, _retentionCleanupParameters.RootFolderName, realmDetails.RealmId, _cancellationToken).failedEntities;

                if (errorMessages.Any())
                {
                    foreach (var errorMessageStr in errorMessages)
                    {
                        ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception(errorMessageStr), _job.ID, ErrorMessageOperationType.RetentionError,
                        ErrorMessageSeverity.Warning);

                        _addErrorMessage(errorMessage);
                    }

                    _warningIcon = true;
                }
            }
        }

        /// <summary>
        /// Offers every collected entity of this realm to a fresh EntityRetentionOperation with
        /// DeletePartialEntity. A NotRun result leaves the entity untouched. Any other result is
        /// traced, marks the entity to skip stale retention, and raises a warning if it was not
        /// successful.
        /// </summary>
        private void ProcessPartiallyDeletedEntities(RealmDetails realmDetails, StaleRealmEntitiesCollection realmsCollection)
        {
            Tracer.Info($"Processing realm {realmDetails.RealmId} partially deleted entities");
            var realmTempFolder = GetEmptyTempFolder("P");
            var partiallyDeletedEntities = realmsCollection.Entities.Where(e => e.RealmDetails.RealmId == realmDetails.RealmId);

            foreach (var partiallyDeletedEntity in partiallyDeletedEntities)
            {
                using (var entityRetention = new EntityRetentionOperation(_job, _retentionCleanupParameters.RootFolderName, realmTempFolder, realmDetails, EncryptionKeys, GetIBackupHistoryManagerInstanceSbl, _storeServiceDetails, _sblBackupLocation, _cancellationToken))
                {
                    var summary = entityRetention.PerformRetention(
                        new EntityFreeSpaceDetails(partiallyDeletedEntity.Entity,
                            FreeSpaceMethod.DeletePartialEntity, null));

                    if (summary.Result != EntityRetentionOperationResult.NotRun)
                    {
                        var logLevel = summary.Result.IsSuccessful()
                            ? TraceLevel.Debug
                            : TraceLevel.Error;
                        string message;

                        // The trace level follows IsSuccessful, while the text only singles out
                        // Fail. An unsuccessful result other than Fail is therefore logged at
                        // Error with the finished message.
                        if (summary.Result == EntityRetentionOperationResult.Fail)
                            message = "Error while performing entity retention. Summary";
                        else
                            message = "Finished processing partially deleted entity. Summary";

                        Tracer.Trace(logLevel, message, summary);

                        partiallyDeletedEntity.SkipStaleRetention = true;
                        _warningIcon = _warningIcon || !summary.Result.IsSuccessful();
                    }
                }
            }
        }

        /// <summary>
        /// Downloads the entity's retention file into memory and reads it as a JSON DateTime. It
        /// returns null when the file is missing or when anything else fails, and traces the case
        /// at Info level.
        /// </summary>
        private DateTime? GetRetentionFileVersion(IStoreQueryOperation storeQueryOperation,
            EntityIdentifier entity, Guid realmId)
        {
            var fileName = RetentionFileName;
            try
            {
                Tracer.Info($"Download file: {fileName} to memory");
                using (var fileStream = new MemoryStream())
                {
                    var fileDescriptor = new CustomFileDescriptor(
                        fileName,
                        fileStream,
                        null,
                        false,
                        true);
                    
                    storeQueryOperation.DownloadEntityCustomFileFromBackupLocation(entity, fileDescriptor, _cancellationToken);
                    
                    // The stream is rewound to its start so deserialisation reads the bytes the
                    // download just wrote.
                    fileStream.Position = 0;
                    return JsonSerializerHelper.DeserializeFromStream<DateTime>(fileStream);
                }
            }
            catch (StoreFileNotFoundException)
            {
                Tracer.Info($"Download file: {fileName} for Entity: {entity} in RealmId: {realmId} not found ({nameof(StoreFileNotFoundException)})");
            }
            catch (FileNotFoundException)
            {
                Tracer.Info($"Download file: {fileName} for Entity: {entity} in RealmId: {realmId} not found ({nameof(FileNotFoundException)})");
            }
            catch (Exception ex)
            {
                Tracer.Info($"Download file: {fileName} for Entity: {entity} in RealmId: {realmId} failed", ex);
            }

            return null;
        }

        /// <summary>
        /// Returns the prefix folder under the temp path after deleting any existing folder and its
        /// contents. For example, "P" yields the temp path plus "P", emptied. Exceptions from
        /// deleting or creating the folder propagate to the caller.
        /// </summary>
        private string GetEmptyTempFolder(string prefix)
        {
            var realmTempPath = Path.Combine(_tempFolderPath, prefix);

            if (Directory.Exists(realmTempPath))
            {
                Tracer.Info("Removing existing temp folder: " + realmTempPath);
                Directory.Delete(realmTempPath, true);
            }
            
            Directory.CreateDirectory(realmTempPath);

            return realmTempPath;
        }
        #endregion [Start Retention]
    }
}
