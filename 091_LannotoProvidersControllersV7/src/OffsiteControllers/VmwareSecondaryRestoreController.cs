/*
 * Restores a VMware virtual machine from a secondary deduplicated target. PlatformSpecificCalls
 * decompresses the stored config and builds the VMware restore provider, which RestoreFiles, the
 * keep-alive handler and every disk stream factory later use. RestoreFiles prepares the target VM,
 * checks free space, builds one target descriptor per non-config history entry and passes them to
 * SecondaryRestore.RestoreVm together with the dispatcher from GetSecondaryTargetRestoreProvider.
 * Progress comes back through OnProgressEvent and a ControlEvents state handler. Cleanup stops the
 * server-time timer, disposes the dispatcher or Bus depending on the outcome, and releases the
 * restore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Dedup;
using Lannoto.Contracts.Data.DedupResults;
using Lannoto.Contracts.Data.JobOperations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Cryptography;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Files;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Providers.ControllersV7.Helpers;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Operations.Restore;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Utils;
using RenvaNor.Contracts.CloudStorage;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV7.OffsiteControllers
{
    public class VmwareSecondaryRestoreController : BaseSecondaryRestoreController
    {
        /// <summary>
        /// Allocated once in the constructor and handed to RestoreVm; nothing here clears it
        /// between calls.
        /// </summary>
        private readonly List<string> restoredFileList;
        private IVmwareRestoreProvider vmwareRestoreProvider;
        private const bool skipCorruption = true;

        public VmwareSecondaryRestoreController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote
            , string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            restoredFileList = new List<string>();
        }

        protected override void PlatformSpecificCalls()
        {
            using (var configMemoryStream = new MemoryStream(RestoreData.ConfigFile))
            using (var decConfigStream = new MemoryStream())
            {
                // Decompresses the config using the dedup configuration's parallelism and
                // compression algorithm and the backup's encryption key location.
                ChannelExpress.Decompress(configMemoryStream, decConfigStream, DedupConfigProvider.DegreeOfParallelism, null
                    , DedupConfigProvider.CompressionAlgorithm, EncKeyBackupLocation
                    , null, Logger, true, true);
                Log(MethodBase.GetCurrentMethod().Name, "Config stream decompressed");
                // Rewinds the decompressed output so the provider reads the config from its first
                // byte.
                decConfigStream.Position = 0;
                Log(MethodBase.GetCurrentMethod().Name, "Getting restore provider...");

                // The last argument names the disks to restore: Excluded entries and the config
                // entry are left out.
                vmwareRestoreProvider = ProviderFactory.GetVmwareRestoreProvider(Logger
                    , OffsiteRestoreParameters.RestoreToHost
                    , OffsiteRestoreParameters.NewRestoreVmName
                    , decConfigStream
                    , OffsiteRestoreParameters.DisableNicCard
                    , OffsiteRestoreParameters.DataStoreName
                    , RestoreData.BackupHistory.Files.Where(f => !f.Excluded && f.Key != FileAndFolderNames.ConfigPath)
                        .Select(e => e.BackupFileName).ToList()
                    );
                Log(MethodBase.GetCurrentMethod().Name, "Got provider");
            }
        }

        protected override void RestoreFiles()
        {
            var loggerLabel = MethodBase.GetCurrentMethod().Name;
            Log(loggerLabel, "Entered RestoreFiles...");
            CheckControllerAbort();

            // Read by the outer finally to tell ReleaseRestore the outcome; it becomes true only
            // after RestoreVm returns and ControlEvents is disposed.
            bool successfulRestore = false;

            try
            {
                Log(loggerLabel, "Preparing restore...");
                bool showNicNotice;
                vmwareRestoreProvider.PrepareRestore(out showNicNotice);
                // A NIC notice does not stop the restore; it only queues a warning-severity
                // message for the UI.
                if (showNicNotice)
                {
                    var nicWarningErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now
                        , new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING")
                        , Job.ID
                        , ErrorMessageOperationType.UIMessageRestoreNic
                        , ErrorMessageSeverity.Warning);

                    AddErrorMessage(nicWarningErrorMessage);
                }

                Log(loggerLabel, "Starting to process file list...");
                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                ProgressObject.Total = 0;
                // Counts every history entry except the config, Excluded ones included.
                ProgressObject.FileTotal = RestoreData.BackupHistory.Files.Count(file => file.Key != FileAndFolderNames.ConfigPath);
                SetProgressObject(ProgressObject, false);

                // Runs before any target stream, timer or dispatcher exists, so a failure here
                // only passes through the outer finally's release.
                FreeSpaceHelper.CheckFreeSpace(ProviderFactory, (RestoreParameters)OffsiteRestoreParameters
                    , RestoreData.BackupHistory.Files, Logger);

                var secondaryOperation = new SecondaryRestore(Telemetry) { Progress = ProgressObject};

                var dispatcher = GetSecondaryTargetRestoreProvider();
                var filesToRestore = new List<TargetDescriptor>();
                secondaryOperation.Progress = ProgressObject; //Feed Correct ProgressObject
                // Subscribed here and removed in the finally, so the operation keeps no handler on
                // this controller after RestoreFiles ends.
                secondaryOperation.ProgressEvent += OnProgressEvent;
                foreach (var restoreFile in RestoreData.BackupHistory.Files.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    CheckControllerAbort();
                    Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), loggerLabel), "Processing restore of file: " + restoreFile.SourceFilePath);
                    // Each descriptor stores a factory rather than an open stream; RestoreVm may
                    // call it with a backup file name. The foreach variable is fresh per
                    // iteration, so each factory keeps its own disk's OriginalDiskCapacity.
                    filesToRestore.Add(new TargetDescriptor(restoreFile.SourceFilePath, backupFilename => new BlockSafeStream(vmwareRestoreProvider.GetRestoreStream(backupFilename, Job.HostOperatingSystem), 512, restoreFile.OriginalDiskCapacity, false, true),
                        restoreFile.Key));
                    // Total is the sum of full disk capacities, e.g. disks of 40 GB and 60 GB give
                    // 100 GB, however much data was stored.
                    ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                }
                    
                // 600000 ms is ten minutes; Start enables the timer only after the handler is
                // attached.
                Timer kaTimer = new Timer(600000) { Enabled = false };
                kaTimer.Elapsed += EsxiSessionKeepAliveElapsedEvent;
                kaTimer.Start();

                // Sandbox restores pass a null callback, so only non-sandbox restores can call
                // AddCorruptionWarning; the corrupted-block limit comes from the configuration
                // read via the profile folder provider.
                RestoreContext restoreContext = new RestoreContext(new ConfigurationProvider(ProviderFactory.ProfileFolderProvider, Logger).MaximumCorruptedBlocks
                    , OffsiteRestoreParameters.SandboxRestore ? null : new Action(AddCorruptionWarning));

                try
                {
                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = false;
                    SetProgressObject(ProgressObject,false);

                    ControlEvents controlEvents = null;
                    try
                    {
                        controlEvents = new ControlEvents(this, RestoreDescriptor.Logger);
                        controlEvents.StateChange += DataTransferProgressEvent;
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting VM Offsite Restore");
                        // Start restore
                        secondaryOperation.RestoreVm(dispatcher,
                            RestoreDescriptor,
                            DedupConfigProvider,
                            filesToRestore.ToArray(),
                            restoredFileList,
                            controlEvents,
                            TemporaryFolderProvider,
                            OffsiteRestoreParameters.SandboxRestore,
                            false,
                            restoreContext,
                            skipValidations: true);

                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "VM Restored successfully");
                    }
                    finally
                    {
                        // The state handler is detached before Dispose, even when RestoreVm
                        // throws.
                        if (controlEvents != null)
                        {
                            controlEvents.StateChange -= DataTransferProgressEvent;
                            controlEvents.Dispose();
                        }
                    }

                    successfulRestore = true;
                }
                catch (Exception ex)
                {
                    // Logs the unwrapped exception and disposes Bus, if present, then rethrows the
                    // original exception unchanged.
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed restore VM", WrappedException.Unwrap(ex));
                    Bus?.Dispose();
                    throw;
                }
                finally
                {
                    kaTimer?.Stop();
                    kaTimer?.Dispose();

                    secondaryOperation.ProgressEvent -= OnProgressEvent;
                    // && binds before ||, so the dispatcher is disposed when there is no Bus or
                    // after a successful restore; after a failure with a Bus present, only the Bus
                    // disposal in the catch has run.
                    if (Bus == null || successfulRestore && dispatcher != null)
                        ((IDisposable)dispatcher)?.Dispose();
                }
            }
            finally
            {
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Releasing restore");
                    vmwareRestoreProvider.ReleaseRestore(successfulRestore);
                    Log(MethodBase.GetCurrentMethod().Name, "Done");
                }
                catch (Exception ex)
                {
                    // A release failure is rethrown only after a successful restore; otherwise it
                    // is logged so the original exception keeps propagating.
                    if (successfulRestore)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Failed to release restore", ex);
                        throw;
                    }
                    else
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Forwards each progress snapshot raised by SecondaryRestore to SetProgressObject, with
        /// the same false second argument used elsewhere in this class.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress, false);
        }

        /// <summary>
        /// Fires on a timer thread every ten minutes; exceptions are logged and swallowed and never
        /// reach RestoreFiles.
        /// </summary>
        private void EsxiSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            try
            {
                vmwareRestoreProvider.GetServerTime();
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Keep alive failed", ex);
            }
        }
    }
}
