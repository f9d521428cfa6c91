/*
 * Runs a health-monitor verification of each PPF in the background while retention cleanup goes
 * on, one PPF at a time. OnEndRetentionCleanupForPPF waits a bounded time for the previous
 * verification and then starts one for the given PPF. OnEndRetentionCleanup waits for the last one
 * and returns whether any warning was gathered. The cancellation source, task and current PPF are
 * set together on start and cleared together after each wait. When the session does not ask for
 * verification, the entry points only trace or return the flag.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.HealthMonitor;
using Lannoto.Store.Foundation.Contracts.HealthMonitor;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lannoto.Store.Ground.Providers.Retention
{
    /// <summary>
    /// Purpose of this class is to keep methods separate from retention for data verification methods and routines
    /// </summary>
    internal sealed class ParallelDataVerificationLogic : IParallelDataVerificationLogic
    {
        private readonly SessionContext sessionContext;
        private readonly IDataVerificationOptions dataVerificationOptions;
        private readonly IHealthMonitor healthMonitor;

        /// <summary>
        /// Read once from the session descriptor; when false, no task is ever created.
        /// </summary>
        private readonly bool enabled;
        private readonly StorageMedium storageMedium;

        private CancellationTokenSource cancellationTokenSource;
        private Task task;
        /// <summary>
        /// Gathers warnings across all PPFs and is never reset. A failed start sets it, as does a
        /// wait failure other than cancellation, and the task ORs in each verification result.
        /// </summary>
        private bool _hasWarnings;
        private PPFMonitorInfo currentPPFMonitorInfo;

        public ParallelDataVerificationLogic(SessionContext sessionContext, IDataVerificationOptions dataVerificationOptions, IHealthMonitor healthMonitor)
        {
            this.sessionContext = sessionContext ?? throw new ArgumentNullException(nameof(sessionContext));
            this.dataVerificationOptions = dataVerificationOptions ?? throw new ArgumentNullException(nameof(dataVerificationOptions));
            this.healthMonitor = healthMonitor ?? throw new ArgumentNullException(nameof(healthMonitor));

            // A null descriptor throws ArgumentNullException; a descriptor of another type throws
            // InvalidCastException from the cast.
            var maintenanceSession = (MaintenanceSessionOperationDescriptor)sessionContext.SessionDescriptor ?? throw new ArgumentNullException(nameof(sessionContext.SessionDescriptor));
            enabled = maintenanceSession.ExecuteDataVerification;
            storageMedium = maintenanceSession.Location.BackupLocationType.GetStorageMedium();
        }

        public void OnStartRetentionCleanup()
        {
            if (enabled)
                Tracer.Info("Data verification will run in parallel", this);
            else
                Tracer.Info("Data verification is disabled", this);
        }

        public bool OnEndRetentionCleanup()
        {
            // With verification off, nothing sets the flag, so this returns false.
            if (!enabled) return _hasWarnings;

            // The last PPF's verification is awaited only here, with its own time limit from the
            // options.
            WaitForOngoingDataVerificationToFinish(dataVerificationOptions.HealthMonitorExtraTimeLastPPF);
            Tracer.Info("No more PPFs", this);

            return _hasWarnings;
        }

        private void CreateAndStartDataVerificationTask(PPFMonitorInfo ppfMonitorInfo)
        {
            // These checks require the previous verification to have been awaited, because
            // WaitForOngoingDataVerificationToFinish clears all three fields in its finally block.
            if (cancellationTokenSource != null)
                throw new InvalidOperationException("Incorrect state: cancellationTokenSource");
            if (currentPPFMonitorInfo != null)
                throw new InvalidOperationException("Incorrect state: currentPPFMonitorInfo");
            if (task != null)
                throw new InvalidOperationException("Incorrect state: task");

            Tracer.Info($"Starting data verification task for PPF ID: {ppfMonitorInfo.PPFId}", this);

            currentPPFMonitorInfo = ppfMonitorInfo;

            try
            {
                // Linking to the user-abort token lets either a user abort or the later
                // CancelAfter timeout cancel the token.
                cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(sessionContext.UserAbortCancellation);

                var analyzePPFParameters = new AnalyzePpfParameters()
                {
                    PPFMonitorInfo = currentPPFMonitorInfo,
                    Mode = storageMedium == StorageMedium.Folder ? DataVerificationMode.CheckBlockHeader : DataVerificationMode.None,
                    BlackBlockMax = dataVerificationOptions.DataVerificationMaxBlackBlocks,
                    CancellationToken = cancellationTokenSource.Token,
                };

                // The task is created with the token, so if the token is cancelled before the task
                // starts, its action never runs and Wait later reports a cancellation.
                task = new Task(
                    action: () =>
                    {
                        var hasWarnings = healthMonitor.VerifyPpfAndUpdateBlacklist(analyzePPFParameters);
                        _hasWarnings |= hasWarnings;

                        healthMonitor.PurgeTemporaryFolder();
                    },
                    cancellationToken: cancellationTokenSource.Token,
                    creationOptions: TaskCreationOptions.LongRunning);

                task.Start();
            }
            catch (Exception e)
            {
                // After a failed start, all state is reset so the next wait returns at once, and
                // the run is flagged as having warnings.
                Tracer.Warn("Failed to start data verification", e, this);

                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Cancel();
                    cancellationTokenSource.Dispose();
                    cancellationTokenSource = null;
                }

                currentPPFMonitorInfo = null;
                task = null;
                _hasWarnings = true;
            }
        }

        public void OnEndRetentionCleanupForPPF(PPFMonitorInfo ppfMonitorInfo)
        {
            if (!enabled) return;

            // Waiting before starting the next task means at most one verification runs at any
            // time.
            WaitForOngoingDataVerificationToFinish(dataVerificationOptions.HealthMonitorExtraTimePerPPF);
            CreateAndStartDataVerificationTask(ppfMonitorInfo);
        }

        private void WaitForOngoingDataVerificationToFinish(TimeSpan timeToWait)
        {
            // There is nothing to wait for on the first PPF or after a failed start.
            if (currentPPFMonitorInfo == null) return;

            try
            {
                Tracer.Info($"Waiting for data verification of PPF {currentPPFMonitorInfo.PPFId} to finish (at most {StringUtilities.FormatTimeSpanAsHumanReadable(timeToWait)})", this);
                // The timeout is counted from this call, not from the task's start. For example,
                // with a per-PPF extra time of 5 minutes, the token is cancelled 5 minutes from
                // now unless the task has already finished.
                cancellationTokenSource.CancelAfter(timeToWait);
                task?.Wait();

                Tracer.Info($"Data verification is ready for PPF {currentPPFMonitorInfo.PPFId}", this);
            }
            catch (Exception e)
            {
                Tracer.Warn($"Data verification failed for PPF {currentPPFMonitorInfo.PPFId}", e, this);

                // Wait wraps failures in AggregateException, so the inner exception is checked
                // too. A cancellation, whether from a user abort or the timeout, is not counted as
                // a warning.
                if (e is OperationCanceledException || (e as AggregateException)?.InnerException is OperationCanceledException)
                {
                    // we're aborted by user
                }
                else
                {
                    _hasWarnings = true;
                }
            }
            finally
            {
                // Clearing all state here lets CreateAndStartDataVerificationTask pass its checks
                // for the next PPF.
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = null;
                currentPPFMonitorInfo = null;
                task = null;
            }
        }
    }
}
