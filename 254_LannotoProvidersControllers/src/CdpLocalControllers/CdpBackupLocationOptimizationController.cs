/*
 * Runs an optimization job over a folder-type backup location. DoWork drives a fixed sequence of
 * InitializeParameters, PreOptimizationOperations, MainOptimizationOperations and
 * PostOptimizationOperations, then turns the outcome into a BackupLocationOptimizationResult. The
 * main phase lists the location's realms inside a location-management session. For each realm it
 * opens a maintenance session and runs a realm PPF optimizer, while a periodic reporter copies the
 * optimizer's summary into the shared _operationSummary and ProgressObject.Current. A failure in
 * one realm only sets WarningIcon, while an abort or any other failure becomes an error message
 * attached to the job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.Errors;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Controllers.Common.Progress;
using Lannoto.Providers.SblStore;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Contracts.Operations.Maintenance;
using Lannoto.Store.Ground.Providers.Helpers;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using Polly.Contrib.WaitAndRetry;
using Polly;
using Lannoto.Common.Castle;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Providers.SblStore.Mappers;

// ReSharper disable once CheckNamespace
namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    public class CdpBackupLocationOptimizationController : BaseOperationController
    {
        /// <summary>
        /// Static, so every controller instance uses the same Inception for sessions, the optimizer
        /// and realm enumeration.
        /// </summary>
        private static readonly Inception _sblInception = SblStoreHelper.GetInception();

        private readonly BackupLocationOptimizationParameters _operationParameters;
        private readonly BackupLocationOptimizationPreloadedConfig _preloadedConfig;
        /// <summary>
        /// Assigned in InitializeParameters, which must run before ListRealms or
        /// StartMaintenanceSession read it.
        /// </summary>
        private BackupLocation _sblBackupLocation;
        /// <summary>
        /// Built once in the constructor and reused for the maintenance session of every realm.
        /// </summary>
        private readonly Policy<IDisposable> _maintenanceSessionRetryPolicy;
        /// <summary>
        /// Created in InitializeParameters and filled per realm in GetAndUpdateProgress. Its
        /// TotalReclaimedSpaceBytes becomes ProgressObject.Current and finally TotalFreed.
        /// </summary>
        private MaintenanceOperationProgressStatus _operationSummary;

        private Dictionary<Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation, Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation> _backupLocationsUnshared =
            new Dictionary<Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation, Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation>();

        public CdpBackupLocationOptimizationController(Job job, IProviderFactory providerFactory, ILogProvider logger)
            : base(job, providerFactory, logger)
        {
            // Direct casts, so a job carrying other parameter or config types throws
            // InvalidCastException here, before DoWork runs.
            _operationParameters = (BackupLocationOptimizationParameters) job.OperationParameters;
            _preloadedConfig = (BackupLocationOptimizationPreloadedConfig) job.PreloadedConfig;
            _maintenanceSessionRetryPolicy = CreateMaintenanceSessionRetryPolicy();
        }

        private Policy<IDisposable> CreateMaintenanceSessionRetryPolicy()
        {
            // Only exceptions the helper classifies as a conflicting running operation are
            // retried; any other exception propagates at once. ConstantBackoff with 30 seconds,
            // 1000 retries and fastFirst false waits before every retry, so up to 1000 × 30 s =
            // 30,000 s (about 8 h 20 min) can pass before the last exception escapes.
            return Policy<IDisposable>
                .Handle<Exception>(
                    ex =>
                        OperationExceptionHelpers.IndicatesConflictingOperationIsRunning(
                            ex))
                .WaitAndRetry(Backoff.ConstantBackoff(TimeSpan.FromSeconds(30), 1000, false),
                    (ex, nextDelay, attempt, context) =>
                        Tracer.Warn(
                            $"Attempt {attempt}: could not start maintenance session, there is a conflicting operation running. " +
                            $"Will retry after {nextDelay.FormatTimeSpanAsHumanReadable()}.", this));
        }

        protected override BaseOperationResult DoWork()
        {
            using (Tracer.Region(nameof(CdpBackupLocationOptimizationController), this))
            {
                ErrorMessage mainErrorMessage = null;
                BaseOperationResult result = null;

                try
                {
                    // Started before any setup so ActiveDuration covers the whole run;
                    // BuildOperationResult stops it on every path that reaches it.
                    StartActiveTime();

                    InitializeParameters();
                    PreOptimizationOperations();
                    MainOptimizationOperations();
                    PostOptimizationOperations();

                    // WarningIcon may already be true from failed realms in
                    // OptimizeBackupLocation, so such a run still reports Success, but with
                    // warnings.
                    result = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
                catch (OperationCanceledException) when (IsAbortPending())
                {
                    //User manually cancelled the job without being forced, this operation is considered warning.
                    result = BuildOperationResult(BaseResult.Aborted, true);

                    // A user abort is recorded with Info severity, and the job result is Aborted
                    // with warnings.
                    mainErrorMessage = ErrorMessageHandler.BuildFromException(
                        DateTime.Now, new Exception("ALTERR_BACKUPLOCATIONOPTCONTROLLER_001"), Job.ID,
                        ErrorMessageOperationType.RdfOptimizationError, ErrorMessageSeverity.Info, true);
                }
                catch (Exception e)
                {
                    Tracer.Error("MAIN EXCEPTION IN CONTROLLER:", e, this);
                    result = BuildOperationResult(BaseResult.Failed);

                    // Any other failure, including the unsupported-medium exception from
                    // InitializeParameters, keeps the original exception as the inner exception
                    // and is recorded with Warning severity.
                    mainErrorMessage = ErrorMessageHandler.BuildFromException(
                        DateTime.Now, new Exception("ALTERR_BACKUPLOCATIONOPTCONTROLLER_002", e), Job.ID,
                        ErrorMessageOperationType.RdfOptimizationError, ErrorMessageSeverity.Warning, false);
                }
                finally
                {
                    // Stays null on success, so only the abort and failure paths attach a message.
                    if (mainErrorMessage != null)
                    {
                        mainErrorMessage.HostGuid = this.Job.HostId ?? "";
                        mainErrorMessage.HostName = this.Job.HostName ?? "";
                        mainErrorMessage.VmGuid = this.Job.VirtualMachineSystemId ?? "";
                        mainErrorMessage.VmName = this.Job.VmName ?? "";

                        Tracer.Info("MAIN EXCEPTION: Adding main error message object:", this);
                        AddErrorMessage(mainErrorMessage);
                    }

                    // Runs on every path, so the progress shows COMPLETED even after a failure or
                    // abort.
                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject, false);

                    // result can still be null here if BuildOperationResult itself threw inside a
                    // catch block, which is why the null-conditional access is used.
                    Tracer.Info($"CONTROLLER RESULT = {result?.JobResult}", result, this);
                }

                return result;
            }
        }

        private void InitializeParameters()
        {
            // The location is prepared through the pool manager before it is mapped to the store's
            // own BackupLocation type.
            ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(_operationParameters.BackupLocation);

            _sblBackupLocation =
                BackupLocationMapper.ToSblBackupLocation(
                    _operationParameters.BackupLocation);

            // Only locations whose storage medium is Folder are supported. Any other medium
            // throws, which DoWork turns into a Failed result.
            if (_sblBackupLocation.BackupLocationType.GetStorageMedium() != StorageMedium.Folder)
            {
                Tracer.Error(
                    $"Backup location optimization not supported for {_sblBackupLocation.BackupLocationType} locations",
                    this);

                throw new Exception("ALTERR_BACKUPLOCATIONOPTCONTROLLER_003");
            }

            // Abort stays disabled here and is enabled only for the main phase.
            ProgressObject = new BaseProgressObject()
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                ShowingCurrentInBytes = true,
                Current = 0,
                CurrentOperationCode = "OPTIMIZATION",
                CurrentSubOperationCode = "PREPARING",
            };

            SetProgressObject(ProgressObject, false);
            // A fresh summary per run, so totals start at zero bytes.
            _operationSummary = new MaintenanceOperationProgressStatus();
        }

        private void PreOptimizationOperations()
        {
            Tracer.Info("Pre backup location optimization operations", this);
            ProgressObject.ShowingCurrentInBytes = true;
            ProgressObject.Current = 0;
            ProgressObject.ShowMarquee = true;

            SetProgressObject(ProgressObject, false);
        }

        public void MainOptimizationOperations()
        {
            Tracer.Info("Main backup location optimization operations", this);

            ProgressObject.CurrentSubOperationCode = "RUNNING";
            // A placeholder total while the marquee is shown; PostOptimizationOperations replaces
            // it with the bytes actually reclaimed.
            ProgressObject.Total = 100;
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = true;

            SetProgressObject(ProgressObject, false);
            OptimizeBackupLocation();
        }

        public void PostOptimizationOperations()
        {
            Tracer.Info("Post backup location optimization operations", this);

            ProgressObject.CurrentSubOperationCode = "COMPLETED";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.ShowingCurrentInBytes = true;
            // Makes the bar read full at whatever was reclaimed. For example, Current = 5,000,000
            // gives Total = 5,000,000.
            ProgressObject.Total = ProgressObject.Current;
            Tracer.Info(
                $"Progress: Current={ProgressObject.Current} {ProgressObject.CurrentOperationCode} / {ProgressObject.CurrentSubOperationCode}",
                this);

            SetProgressObject(ProgressObject, false);
        }

        /// <summary>
        /// Durations are whole seconds: TotalDuration runs from Job.OperationTime to now.
        /// IsOptimizationCompleted is true for every result passed in, including Failed and
        /// Aborted.
        /// </summary>
        private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Tracer.Info("Building optimization result: " + result, this);
            StopActiveTime();
            var timeEnded = DateTime.Now;

            return new BackupLocationOptimizationResult
            {
                TimeEnded = timeEnded,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long) ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long) timeEnded.Subtract(Job.OperationTime).TotalSeconds,
                HasWarnings = warningIcon,
                BackupLocation = _operationParameters.BackupLocation,
                IsOptimizationCompleted = true,
                TotalFreed = ProgressObject.Current
            };
        }

        private void OptimizeBackupLocation()
        {
            // ListRealms returns a materialized array, so this loop does not depend on the
            // management session, which is already closed.
            var realms = ListRealms();
            foreach (var realmDetails in realms)
            {
                // Each realm runs on its own. A failure is logged and turns into a warning, except
                // a cancellation while an abort is pending, which leaves the loop and reaches
                // DoWork's abort handler.
                try
                {
                    OptimizeRealmPPFs(realmDetails);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException && IsAbortPending()))
                {
                    Tracer.Warn($"Error while optimizing PPFs for realm {realmDetails.RealmId}", ex, this);
                    WarningIcon = true;
                }
            }

            // Exceptions from writing the summary to the log are swallowed, so logging cannot fail
            // a run whose realms were already processed.
            try
            {
                Tracer.Info("Finished optimizing backup location. Summary:", this._operationSummary, this);
            }
            catch
            {
            }
        }

        private void OptimizeRealmPPFs(RealmDetails realmDetails)
        {
            // Nesting order matters: the maintenance session opens before the optimizer is created
            // and is disposed only after both the optimizer and the reporter.
            using (StartMaintenanceSession(realmDetails))
            {
                using (IComponentWrapper<IRealmPPFOptimizer> realmPPFOptimizer = _sblInception.CreateRealmPPFOptimizer())
                {
                    // Polls GetAndUpdateProgress at a one-minute interval while OptimizePPFs
                    // blocks below.
                    using (new SimpleProgressReporter<MaintenanceOperationProgressStatus>(TimeSpan.FromMinutes(1),
                        15,
                        () => GetAndUpdateProgress(realmPPFOptimizer.Component), this, nameof(OptimizeRealmPPFs)))
                    {
                        // The return inside the using blocks still disposes the reporter, the
                        // optimizer and the session in reverse order.
                        realmPPFOptimizer.Component.OptimizePPFs();
                        return;
                    }
                }
            }
        }

        private MaintenanceOperationProgressStatus GetAndUpdateProgress(IRealmPPFOptimizer optimizer)
        {
            IMaintenanceOperationSummary operationSummary = optimizer.OperationSummary;
            // Keyed by realm id, so repeated polls overwrite that realm's entry, while entries for
            // earlier realms stay and keep adding to the total.
            _operationSummary[operationSummary.RealmId] = operationSummary;

            // The total is cumulative across all realms processed so far, not just the current
            // one.
            ProgressObject.Current = _operationSummary.TotalReclaimedSpaceBytes;
            SetProgressObject(ProgressObject, false);
            return _operationSummary;
        }

        private IDisposable StartMaintenanceSession(RealmDetails realmDetails)
        {
            // The session is opened with no encryption key, no signature-verification bypass and
            // no data verification.
            MaintenanceSessionOperationDescriptor sessionDescriptor =
                new MaintenanceSessionOperationDescriptor(
                    jobId: JobId,
                    serviceAuthToken: Job.StoreAuthToken,
                    operationStartTimeUtc: Job.OperationTimeUtc,
                    location: _sblBackupLocation,
                    realmId: realmDetails.RealmId,
                    entityType: EntityIdentifier.EntityTypes.VirtualMachine,
                    rootFolderName: _operationParameters.RootFolderName,
                    encryptionKey: null,
                    allowSignatureVerificationBypass: false,
                    executeDataVerification: false,
                    storeServiceIpOverride: _preloadedConfig.StoreServiceDetails.Address);

            // The policy repeats the whole StartMaintenanceSession call. The job's cancellation
            // token is passed both to the policy and to the call, so cancelling the job also ends
            // the waits between retries.
            return _maintenanceSessionRetryPolicy.Execute(
                policyToken => _sblInception.StartMaintenanceSession(sessionDescriptor, policyToken),
                cancellationTokenSource.Token);
        }

        private IEnumerable<RealmDetails> ListRealms()
        {
            // The management session targets the same location, root folder and store service
            // address as the later maintenance sessions.
            var locationSessionDescriptor = new LocationOperationDescriptor(
                JobId,
                Job.StoreAuthToken,
                Job.OperationTimeUtc,
                SessionType.BackupLocationManagement,
                _sblBackupLocation,
                _operationParameters.RootFolderName,
                null,
                true,
                false,
                _preloadedConfig.StoreServiceDetails.Address);

            using (_sblInception.StartBackupLocationManagementSession(locationSessionDescriptor, cancellationTokenSource.Token))
            {
                using (var enumerator = _sblInception.CreateRealmEnumerationProvider())
                {
                    // Realms are requested for the installation id taken from the preloaded store
                    // service details.
                    Guid installationGuidFromHost = _preloadedConfig.StoreServiceDetails.InstallationId;
                    // ToArray forces the enumeration while the provider and session are still
                    // open. A lazy sequence would only be enumerated after both are disposed.
                    return enumerator.Component.GetRealmsDetails(installationGuidFromHost).ToArray();
                }
            }
        }
    }
}
