/*
 * Runs the main phase of a VMware instant boot: it fetches the backed-up VM configuration from the
 * repository, builds a VMware restore provider from it, then restores every disk through
 * PrimaryRestore. Each disk's restore stream is attached to the instant boot session. After the
 * transfer it merges each disk through the session provider, polling merge state once a second
 * until it finishes. The vmwareRestoreProvider field is set first and then shared with a
 * keep-alive timer and the merge loop, which both ping the host. Cleanup always stops the timer
 * and releases the restore, and a success flag decides whether a release failure is fatal.
 */
namespace Lannoto.Providers.ControllersV7.LocalControllers
{
    using Lannoto.Base;
    using Lannoto.Base.Errors;
    using Lannoto.Base.Extensions;
    using Lannoto.Base.Security;
    using Lannoto.Base.Streams;
    using Lannoto.Contracts;
    using Lannoto.Contracts.Data.BackupData;
    using Lannoto.Contracts.Data.DataStructures;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
    using Lannoto.Contracts.Data.InstantBoot;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Data.Jobs.OperationParameters;
    using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
    using Lannoto.Contracts.Data.Jobs.OperationState;
    using Lannoto.Contracts.Data.Logging;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Interfaces.Controllers.Helpers;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.Managers;
    using Lannoto.Contracts.OffsiteServer;
    using Lannoto.Contracts.Result;
    using Lannoto.Providers;
    using Lannoto.Providers.ControllersV7.Helpers;
    using Lannoto.Providers.Deduplication.Contracts;
    using Lannoto.Providers.Deduplication.Operations;
    using Lannoto.Providers.Deduplication.Stores.Contexts;
    using Lannoto.Providers.Deduplication.Utils;
    using Lannoto.Providers.OffsiteServer.Client;
    using Lannoto.Resources.Strings;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Timers;
    using Timer = System.Timers.Timer;

    /// <summary>
    /// Vmware Instant Boot Controller
    /// </summary>
    public class VmwareInstantBootController : BaseInstantBootController
    {
        #region fields

        private const bool skipCorruption = true;
        /// <summary>
        /// Created once in the constructor and handed to PrimaryRestore.RestoreVm, so it is never
        /// null when that call runs.
        /// </summary>
        private readonly List<string> restoredFileList;
        /// <summary>
        /// Assigned inside MainRestoreOperations before the keep-alive timer starts; the timer
        /// handler and the merge loop both call GetServerTime on it, so the timer must not be
        /// started earlier.
        /// </summary>
        private IVmwareRestoreProvider vmwareRestoreProvider;

        #endregion

        #region constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="VmwareInstantBootController" /> class.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <param name="providerFactory">The provider factory.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="remote">if set to <c>true</c> [remote].</param>
        /// <param name="remoteInvokerAddress">The remote invoker address.</param>
        public VmwareInstantBootController(Job job, IProviderFactory providerFactory, ILogProvider logger, bool remote, string remoteInvokerAddress = "")
            : base(job, providerFactory, logger, remote, remoteInvokerAddress)
        {
            this.restoredFileList = new List<string>();
        }

        #endregion

        #region overridden methods

        /// <summary>
        /// Main restore operations
        /// </summary>
        /// <exception cref="System.Exception">
        /// </exception>
        protected override void MainRestoreOperations()
        {
            this.Log(MethodBase.GetCurrentMethod().Name, "Main instant boot operations...");

            // Total stays 0 here; it is rebuilt later as the sum of the disks' original
            // capacities.
            ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
            ProgressObject.Total = 0;
            this.SetProgressObject(ProgressObject);

            // Becomes true only after every disk is merged and the restored VM id is recorded;
            // ReleaseRestore receives it, and it decides whether a release failure is rethrown.
            var vmwareRestoreMachine = false;

            using (var vmwareConfigStream = new MemoryStream())
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Retrieved config stream from file");
                // Writes the configuration saved for the chosen version time into the memory
                // stream, passing the job's encryption key.
                this.RepoProvider.FetchVmConfigFile(
                    this.CustomerId,
                    this.Job.ClusterId,
                    this.Job.VirtualMachineSystemId,
                    "VMW",
                    InstantBootParams.VersionTime,
                    vmwareConfigStream,
                    this.EncKey);
                this.Log(MethodBase.GetCurrentMethod().Name, "Retrieved config stream");

                this.Log(MethodBase.GetCurrentMethod().Name, "Getting restore provider...");
                // The fetch leaves the MemoryStream positioned at its end, so without this reset
                // the provider would read nothing from it.
                vmwareConfigStream.Position = 0; // reset stream position

                // Besides the config stream, the provider gets the backup file names of all
                // entries that are not excluded and are not the configuration file itself.
                this.vmwareRestoreProvider = this.ProviderFactory.GetVmwareRestoreProvider(
                    this.Logger,
                    this.InstantBootParams.RestoreToHost,
                    this.InstantBootParams.NewRestoreVmName,
                    vmwareConfigStream,
                    this.InstantBootParams.DisableNicCard,
                    this.InstantBootParams.DataStoreName,
                    this.BackupHistoryEntry.Files.
                    Where(f => !f.Excluded && f.Key != FileAndFolderNames.ConfigPath).
                    Select(e => e.BackupFileName).ToList());

                this.Log(MethodBase.GetCurrentMethod().Name, "Got provider");
            }

            // Gives an abort request a chance to stop the job before anything is prepared on the
            // host.
            this.CheckControllerAbort();

            // start timer to periodc pings to vmware host for session keep alive
            var sessionKeepAliveTimer = new Timer(600000) { Enabled = false };

            // Whatever happens from here on, the finally block stops the keep-alive timer and
            // releases the restore.
            try
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Preparing restore...");

                bool vmwareRestoreReconfMachine;

                // The out flag reports that the machine had to be reconfigured; that case only
                // adds a warning, and the restore goes on.
                this.vmwareRestoreProvider.PrepareRestore(out vmwareRestoreReconfMachine);

                if (vmwareRestoreReconfMachine)
                {
                    var ex = new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING");
                    var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, ex, this.Job.ID, ErrorMessageOperationType.InstantBoot, ErrorMessageSeverity.Warning, false);

                    this.AddErrorMessage(errorMessage);
                }

                this.Log(MethodBase.GetCurrentMethod().Name, "Starting to process file list...");
                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                ProgressObject.Current = 0;
                this.SetProgressObject(ProgressObject);

                // Checks free space for the restore file list before any data is transferred.
                FreeSpaceHelper.CheckFreeSpace(this.ProviderFactory, this.InstantBootParams, this.RestoreFileList, this.Logger);

                // Bundles the version, customer, cluster, VM identity, temporary folder and key;
                // its SessionFolder is later handed to the data verification provider.
                var restoredDescriptor = new RestoreDescriptor(
                    this.InstantBootParams.VersionTime,
                    this.CustomerId,
                    this.Job.ClusterId,
                    this.Job.VirtualMachineSystemId,
                    this.TemporaryFolderProvider.FolderPath,
                    this.EncKey,
                    this.Logger);

                var restoreList = new List<TargetDescriptor>();

                // The configuration entry is skipped, so only disk entries become restore targets.
                foreach (var restoreFile in this.RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    this.CheckControllerAbort();

                    // The lambda is deferred: it runs only when the backup file name is supplied
                    // to it, not while this list is being built.
                    restoreList.Add(new TargetDescriptor(restoreFile.SourceFilePath, backupFilename =>
                    {
                        int diskKey;
                        // The disk key must be an integer string, such as "2000" giving 2000; any
                        // other key aborts the restore with ALTERR_INSTANTBOOT_VMW_017.
                        if (!int.TryParse(restoreFile.Key, out diskKey))
                        {
                            this.L("MainRestoreOperations", "could not parse disk key");
                            throw new Exception("ALTERR_INSTANTBOOT_VMW_017");
                        }

                        this.Log(MethodBase.GetCurrentMethod().Name, "Obtaining restore stream");

                        var instantBootRestoreReadStream = this.vmwareRestoreProvider.GetRestoreStream(backupFilename, this.Job.HostOperatingSystem);

                        this.L("MainRestoreOperations", "adding restore stream to list of vddk streams");
                        // The same read stream is first registered with the instant boot session
                        // and then attached under the parsed disk key.
                        this.ProviderFactory.InstantBootSessionProvider.AddVirtualDiskStream(this.InstantBootParams.InstantBootSessionId, instantBootRestoreReadStream);

                        this.L("MainRestoreOperations", "reading disk key");
                        this.L("MainRestoreOperations", "attaching restore stream to instant boot provider");
                        this.ProviderFactory.InstantBootSessionProvider.AttachRestoreStream(this.InstantBootParams.InstantBootSessionId, diskKey, instantBootRestoreReadStream);

                        this.L("MainRestoreOperations", "restore stream attached successfully");
                        // The caller gets a BlockSafeStream wrapper built from the restore stream
                        // and the disk's original capacity, not the raw stream.
                        return new BlockSafeStream(instantBootRestoreReadStream, 512, restoreFile.OriginalDiskCapacity);
                    }, restoreFile.Key));
                    // Sums disk sizes for progress, so disks of 40 GB and 60 GB give a Total of
                    // 100 GB.
                    ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                }

                var primaryRestore = new PrimaryRestore { Progress = this.ProgressObject };
                // Progress reported by the dedup restore is forwarded unchanged through
                // OnProgressEvent.
                primaryRestore.ProgressEvent += this.OnProgressEvent;

                sessionKeepAliveTimer.Elapsed += this.EsxiSessionKeepAliveElapsedEvent;
                // The timer starts only now, after the provider exists; its 600000 ms interval
                // calls GetServerTime every 10 minutes until the outer finally stops it.
                sessionKeepAliveTimer.Start();

                // Corrupted blocks are limited by the configured maximum, and each one is reported
                // through AddCorruptionWarning.
                var restoreContext = new RestoreContext(this.ConfigurationProvider.MaximumCorruptedBlocks, this.AddCorruptionWarning);

                // ReSharper disable once RedundantAssignment
                // this need to be out of the control events using block because we sometimes dispose the control events very early to unlock the sdm file
                ControlEvents controlEvents = null;

                // The finally block unsubscribes StateChange and disposes the control events even
                // when the restore or a merge fails or is aborted.
                try
                {
                    controlEvents = new ControlEvents(this, this.Logger);
                    controlEvents.StateChange += this.DataTransferProgressEvent;

                    // Abort is allowed while data is transferred, and the marquee shows because
                    // the transfer reports no fixed percentage here.
                    this.ProgressObject.AllowAbort = true;
                    this.ProgressObject.ShowMarquee = true;
                    this.SetProgressObject(ProgressObject);

                    // Restores all disk targets from the repository into the restore streams
                    // produced by the factories above, also writing to the shared restored file
                    // list.
                    primaryRestore.RestoreVm(
                        this.RepoProvider,
                        restoredDescriptor,
                        restoreList.ToArray(),
                        this.restoredFileList,
                        controlEvents,
                        this.InstantBootParams.SandboxRestore,
                        false,
                        restoreContext,
                        this.ProviderFactory.GetDataVerificationProvider(null, this.ConfigurationProvider, restoredDescriptor.SessionFolder, this.Logger),
                        true,
                        true);

                    this.L(MethodBase.GetCurrentMethod().Name, "starting merge");
                    this.ProgressObject.CurrentSubOperationCode = "MERGING";
                    this.ProgressObject.ShowMarquee = false;
                    this.ProgressObject.Total = 0;
                    // Progress switches from bytes to disk counts and a fixed scale of one
                    // million, so Current holds the merge fraction times 1e6: a MergeProgress of
                    // 0.25 shows as 250000.
                    this.ProgressObject.FileTotal = this.RestoreFileList.Count(file => file.Key != FileAndFolderNames.ConfigPath);
                    this.ProgressObject.Total = (long)1e6;
                    this.ProgressObject.FileCurrent = 0;
                    this.ProgressObject.AllowAbort = true;
                    this.ProgressObject.ShowingCurrentInBytes = false;

                    // Disks are merged one after another, in the same order as the restore list.
                    foreach (var restoreFile in this.RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                    {
                        this.ProgressObject.FileCurrent++;
                        this.L(
                            MethodBase.GetCurrentMethod().Name,
                            "merging disk {0} of {1} with key {2}",
                            this.ProgressObject.FileCurrent,
                            this.ProgressObject.FileTotal,
                            restoreFile.Key);

                        this.ProgressObject.Current = 0;
                        this.SetProgressObject(ProgressObject);

                        this.L(MethodBase.GetCurrentMethod().Name, "reading disk key");
                        int diskKey;
                        // The key is parsed again because the value parsed inside the stream
                        // factory is not kept.
                        if (!int.TryParse(restoreFile.Key, out diskKey))
                        {
                            this.L(MethodBase.GetCurrentMethod().Name, "could not parse disk key");
                            throw new Exception("ALTERR_INSTANTBOOT_VMW_017");
                        }

                        this.L(MethodBase.GetCurrentMethod().Name, "starting merge");
                        // MergeVm must return a DifferencingStream; anything else, including null,
                        // fails the job with ALTERR_INSTANTBOOT_VMW_018.
                        var mergeStream = this.ProviderFactory.InstantBootSessionProvider.MergeVm(this.InstantBootParams.InstantBootSessionId, diskKey) as DifferencingStream;
                        if (mergeStream == null)
                        {
                            this.L(MethodBase.GetCurrentMethod().Name, "could not start merge");
                            throw new Exception("ALTERR_INSTANTBOOT_VMW_018");
                        }

                        this.L(MethodBase.GetCurrentMethod().Name, "merge in progress");
                        MergeProcessState mergeState;
                        // Starting at -1 means the first pass through a minute divisible by ten
                        // always pings.
                        int lastServerPingTimeMinute = -1;
                        do
                        {
                            // Pings the host at most once during each wall-clock minute ending in
                            // 0; at 14:20:03 it pings, and later passes during 14:20 skip because
                            // the minute already matches.
                            if (DateTime.Now.Minute % 10 == 0)
                            {
                                if (DateTime.Now.Minute != lastServerPingTimeMinute)
                                {
                                    lastServerPingTimeMinute = DateTime.Now.Minute;
                                    this.vmwareRestoreProvider.GetServerTime();
                                }
                            }

                            // An abort shows ABORTING, blocks further abort requests, and throws
                            // OperationCanceledException, which still runs both finally blocks.
                            if (this.AbortPending)
                            {
                                this.L(MethodBase.GetCurrentMethod().Name, "abort detected");

                                this.ProgressObject.CurrentSubOperationCode = "ABORTING";
                                this.ProgressObject.ShowMarquee = true;
                                this.ProgressObject.AllowAbort = false;
                                this.SetProgressObject(ProgressObject);

                                throw new OperationCanceledException();
                            }

                            // State and progress are polled once a second, and the loop ends as
                            // soon as the state is no longer InProgress_Merging.
                            mergeState = mergeStream.MergeState;
                            this.ProgressObject.Current = (long)(mergeStream.MergeProgress() * 1e6);
                            this.SetProgressObject(ProgressObject);
                            Thread.Sleep(1000);
                        }
                        while (mergeState == MergeProcessState.InProgress_Merging);

                        // A failed merge is reported as ALTERR_INSTANTBOOT_VMW_019, with the
                        // merge's own exception kept as the inner exception.
                        if (mergeState == MergeProcessState.Finished_Error)
                        {
                            var mergeException = mergeStream.MergeException;
                            this.L(MethodBase.GetCurrentMethod().Name, mergeException, "Merge terminated due to an error");
                            throw new Exception("ALTERR_INSTANTBOOT_VMW_019", mergeException);
                        }

                        // Any other state that is not a successful finish also fails with
                        // ALTERR_INSTANTBOOT_VMW_019, without an inner exception.
                        if (mergeState != MergeProcessState.Finished_Successfully)
                        {
                            this.L(MethodBase.GetCurrentMethod().Name, "merge state did not end up as \"finished\"");
                            throw new Exception("ALTERR_INSTANTBOOT_VMW_019");
                        }

                        this.L(MethodBase.GetCurrentMethod().Name, "virtual disk merged successfully");
                    }
                }
                finally
                {
                    // The variable is still null if the ControlEvents constructor itself threw.
                    if (controlEvents != null)
                    {
                        controlEvents.StateChange -= this.DataTransferProgressEvent;
                        controlEvents.Dispose();
                    }
                }

                ((InstantBootRetrospective)this.Job.OperationRetrospective).RestoredVirtualMachineSystemId = this.vmwareRestoreProvider.GetRestoredVirtualMachineId();
                // Set only after all disks merged and the restored VM id was stored in the
                // retrospective.
                vmwareRestoreMachine = true;
            }
            finally
            {
                // A failure to stop the timer is only logged, so the restore is still released.
                try
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "Closing keep alive timer");
                    sessionKeepAliveTimer.Stop();
                    sessionKeepAliveTimer.Dispose();
                }
                catch (Exception ex)
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "Keep alive timer could not be closed", ex);
                }

                try
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "Releasing restore");

                    this.vmwareRestoreProvider.ReleaseRestore(vmwareRestoreMachine);

                    this.Log(MethodBase.GetCurrentMethod().Name, "Done");
                }
                catch (Exception releaseEx)
                {
                    // After a successful restore a release failure is rethrown and fails the job;
                    // on a failed run it is only logged, so the original exception keeps
                    // propagating.
                    if (vmwareRestoreMachine)
                    {
                        throw;
                    }

                    this.Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", releaseEx);
                }
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// Raised by System.Timers.Timer on a thread-pool thread, so it can run while the merge
        /// loop is also calling GetServerTime.
        /// </summary>
        private void EsxiSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            this.vmwareRestoreProvider.GetServerTime();
        }

        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            // Publishes the dedup restore's progress object as the controller's progress.
            this.SetProgressObject(args.Progress);
        }

        /// <summary>
        /// Minimal Logger
        /// </summary>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="message">The message.</param>
        /// <param name="parameters">The parameters.</param>
        [DebuggerStepThrough]
        private void L(string methodName, string message, params object[] parameters)
        {
            // The message goes through string.Format, so its placeholders must match the
            // parameters given, and a bad format throws here.
            var fullMessage = "VMW_INSTANTBOOT_CONTROLLER: " + methodName + ": " + string.Format(message, parameters);
            if (this.Logger != null)
            {
                // Nothing is written when Logger is null.
                this.Logger.Trace("Lannoto.Providers.Controllers.InstantBootControllers.VmwareInstantBootController", fullMessage);
            }
        }

        /// <summary>
        /// Minimal Logger
        /// </summary>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="ex">The exception.</param>
        /// <param name="message">The message.</param>
        /// <param name="parameters">The parameters.</param>
        [DebuggerStepThrough]
        private void L(string methodName, Exception ex, string message, params object[] parameters)
        {
            // Same as the other overload, but the exception is passed to Trace with the formatted
            // message.
            var fullMessage = "VMW_INSTANTBOOT_CONTROLLER: " + methodName + ": " + string.Format(message, parameters);
            if (this.Logger != null)
            {
                this.Logger.Trace("Lannoto.Providers.Controllers.InstantBootControllers.VmwareInstantBootController", fullMessage, ex);
            }
        }

        #endregion
    }
}
