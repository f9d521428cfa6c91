/*
 * Restores an offsite VM backup onto a VMware ESXi host. PlatformSpecificCalls first rejects a
 * host older than a newer-generation backup. It then downloads the VM configuration into memory
 * and obtains a restore provider for the target host and the included disk files. RestoreFiles
 * prepares the restore, checks free space, registers one lazily opened target stream per included
 * disk and runs the secondary restore operation while a timer keeps the host session alive. Once
 * RestoreFiles has started, its outer finally releases the provider whether or not the transfer
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;

namespace Lannoto.Providers.Controllers.OffsiteControllers
{
    /// <summary>
    /// Vmware offsite restore controller (runs on primary host) executes the restore operation 
    /// </summary>
    public class VmwareLocalSecondaryRestoreController : LocalSecondaryRestoreController
    {
        #region Members
        /// <summary>
        /// Assigned by PlatformSpecificCalls. RestoreFiles, its finally block and the keep-alive
        /// timer handler all call into it.
        /// </summary>
        private IVmwareRestoreProvider vmwareRestoreProvider;
        #endregion

        /// <summary>
        /// Fetched from optionsManager on every access rather than cached.
        /// </summary>
        private IVmwareControllerOptions VmwareControllerOptions => optionsManager.GetOption<IVmwareControllerOptions>();

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="job">Job settings for current operation</param>
        /// <param name="providerFactory">Provide needed internal providers</param>
        public VmwareLocalSecondaryRestoreController(Job job, IProviderFactory providerFactory, ILogProvider logProvider) : base(job, providerFactory, logProvider)
        {
        }
        #endregion Constructors

        #region Protected Methods

        /// <summary>
        /// Checks the health of the backup file being restored to ensure that when
        /// a upgrade is required for the restore to succeed, the host has been upgraded
        /// </summary>
        protected void CheckVersionCompatibility()
        {
            // Will be set to 145, because we dont know the exact version OSTYPE_UNKNOWN_145 so the CheckFile will differentiate
            var backupFileVersion = RestoreData.BackupHistory.HostOperatingSystem;

            // this is the current Esxi version we are restoring to
            var jobHostVersion = Job.HostOperatingSystem;

            // If the Backup being restored contains a BackupFileVersion == OSTYPEESXI55 or higher
            // then this is one on the newer Esxi hosts(64bit) & it can only be restored to an Esxi host equal to or later than the backupfile
            // otherwise this restore will most likely fail as an Esxi 32bit vm wont run on Esxi64bit hosts
            if (backupFileVersion >= HostOperatingSystemType.VSphere55 && jobHostVersion < backupFileVersion)
            {
                // The target host's version is appended after the separator in the message code.
                // For example, a VSphere55 backup aimed at a lower-versioned host stops here,
                // before any configuration is downloaded.
                throw new Exception("ALTERR_ALLOWED_805|^|" + jobHostVersion);
            }
        }

        protected override void PlatformSpecificCalls()
        {
            // Runs first, so an incompatible host fails before the configuration download or
            // provider creation.
            CheckVersionCompatibility();

            using (var destinationStream = new MemoryStream())
            {
                using (var configStream = new MemoryStream())
                {
                    // The configuration is read into memory and rewound before the provider
                    // receives it.
                    SecondaryRestoreOperation.DownloadConfigFile(configStream, "VMW");
                    configStream.Position = 0;

                    Tracer.Trace("Getting restore provider...", this, "PlatformSpecificCalls");

                    // The file list uses the same filter as RestoreFiles: excluded files and the
                    // configuration entry are dropped.
                    vmwareRestoreProvider = ProviderFactory.GetVmwareRestoreProvider(
                        Logger,
                        ((RestoreParameters)OffsiteRestoreParameters).RestoreToHost,
                        ((RestoreParameters)OffsiteRestoreParameters).NewRestoreVmName,
                        configStream,
                        ((RestoreParameters)OffsiteRestoreParameters).DisableNicCard,
                        VmwareControllerOptions,
                        ((RestoreParameters)OffsiteRestoreParameters).DataStoreName,
                        RestoreData.BackupHistory.Files.Where(f => !f.Excluded && f.Key != FileAndFolderNames.ConfigPath).Select(e => e.BackupFileName).ToList());

                    Tracer.Trace("Got provider", this, "PlatformSpecificCalls");
                }
            }
        }

        protected override void RestoreFiles()
        {
            Tracer.Info("Entered RestoreFiles...", this, "RestoreFiles");
            CheckControllerAbort();

            // Stays false unless the transfer completes. The outer finally passes it to
            // ReleaseRestore and uses it to decide whether a release failure is rethrown.
            bool allOk = false;
            try
            {
                Tracer.Info("Preparing restore...", this, "RestoreFiles");
                // Runs before the free-space check, so a space failure still leads to
                // ReleaseRestore(false) in the outer finally.
                vmwareRestoreProvider.PrepareRestore(out var performHostOfflineWorkaround);

                if (performHostOfflineWorkaround)
                {
                    var warningMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), Job.ID, ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Warning);
                    AddErrorMessage(warningMessage);
                }

                Tracer.Info("Starting to process file list...", this, "RestoreFiles");
                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                // Rebuilt from the capacities of the included disks in the loop below.
                ProgressObject.Total = 0;
                ProgressObject.FileTotal = RestoreData.BackupHistory.Files.Count(file => file.Key != FileAndFolderNames.ConfigPath);
                SetProgressObject(ProgressObject);

                FreeSpaceHelper.CheckFreeSpace(ProviderFactory, (RestoreParameters)OffsiteRestoreParameters, RestoreData.BackupHistory.Files);

                var descriptors = new List<Contracts.Data.DataTransfer.Dedup.Stores.ITargetDescriptor>();

                foreach (var restoreFile in RestoreData.BackupHistory.Files.Where(file => file.Key != FileAndFolderNames.ConfigPath && !file.Excluded))
                {
                    CheckControllerAbort();

                    Tracer.Info("Processing restore of file: " + restoreFile.SourceFilePath, this, "RestoreFiles");
                    // The stream is opened later by the descriptor's factory, not here. The lambda
                    // captures the per-iteration restoreFile, so each factory wraps its own
                    // provider stream in a BlockSafeStream with 512 and that disk's capacity.
                    descriptors.Add(new Providers.Deduplication.Contracts.TargetDescriptor(restoreFile.SourceFilePath, backupFilename =>
                    {
                        return new Lannoto.Base.Streams.BlockSafeStream(
                            vmwareRestoreProvider.GetRestoreStream(backupFilename, Job.HostOperatingSystem),
                            512,
                            restoreFile.OriginalDiskCapacity,
                            false,
                            true
                        );
                    }, restoreFile.Key));

                    ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                }

                // Fires every 600000 ms, that is ten minutes. Setting Enabled to false and then
                // calling Start still leaves the timer running, and its handler runs on
                // thread-pool threads alongside the transfer.
                var esxiSessionKeepAliveTimer = new System.Timers.Timer(600000);
                esxiSessionKeepAliveTimer.Enabled = false;
                esxiSessionKeepAliveTimer.Elapsed += EsxiSessionKeepAliveElapsedEvent;
                esxiSessionKeepAliveTimer.Start();
                var context = new Providers.Deduplication.Stores.Contexts.RestoreContext(RestoreControllerOptions.MaximumCorruptedBlocks, ((RestoreParameters)OffsiteRestoreParameters).SandboxRestore == false ? (Action)AddCorruptionWarning : null);

                try
                {
                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = false;
                    SetProgressObject(ProgressObject);

                    ControlEvents controlEvents = null;
                    try
                    {
                        // Progress from the data transfer is routed to DataTransferProgressEvent
                        // only for the duration of RestoreEntity. The events are detached and
                        // disposed even on failure.
                        controlEvents = new ControlEvents(this, RestoreDescriptor.Logger);
                        controlEvents.StateChange += DataTransferProgressEvent;

                        Tracer.Info("Starting VM Offsite Restore", this, "RestoreFiles");
                        SecondaryRestoreOperation.RestoreEntity((sourceFile) => OpenDestinationStream(sourceFile, descriptors), false, false);
                        Tracer.Info("VM Restored successfully", this, "RestoreFiles");
                    }
                    finally
                    {
                        if (controlEvents != null)
                        {
                            controlEvents.StateChange -= DataTransferProgressEvent;
                            controlEvents.Dispose();
                        }
                    }

                    allOk = true;
                }
                catch (Exception e)
                {
                    Tracer.Warn("Failed restore VM", WrappedException.Unwrap(e), this, "RestoreFiles");
                    throw;
                }
                finally
                {
                    // Stopped and disposed on every path, so the pings end once the transfer
                    // finishes or fails.
                    esxiSessionKeepAliveTimer?.Stop();
                    esxiSessionKeepAliveTimer?.Dispose();
                }
            }
            finally
            {
                // A release failure after a successful transfer is rethrown. After a failed
                // transfer it is only logged, because throwing from this finally block would
                // replace the exception already propagating.
                try
                {
                    Tracer.Info("Releasing restore", this, "RestoreFiles");
                    vmwareRestoreProvider.ReleaseRestore(allOk);
                    Tracer.Info("Done", this, "RestoreFiles");
                }
                catch (Exception x)
                {
                    if (allOk)
                    {
                        Tracer.Error("Failed to release restore", x, this, "RestoreFiles");
                        throw;
                    }
                    else
                    {
                        Tracer.Warn("ADDITIONAL ERROR WHEN RELEASING RESTORE", x, this, "RestoreFiles");
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the host session in use by requesting the server time. Failures are only logged as
        /// warnings, so a failed ping does not escape the timer callback or stop the restore.
        /// </summary>
        private void EsxiSessionKeepAliveElapsedEvent(object sender, System.Timers.ElapsedEventArgs args)
        {
            try
            {
                vmwareRestoreProvider.GetServerTime();
            }
            catch (Exception ex)
            {
                Tracer.Warn("Keep alive failed", ex, this, nameof(EsxiSessionKeepAliveElapsedEvent));
            }
        }
        #endregion
    }
}
