/*
 * Restores a VMware virtual machine from offsite backup data through the dedup secondary restore.
 * PlatformSpecificCalls must run before RestoreFiles. It rejects the restore when the backup host
 * type is at or above the V7 type and newer than the current host. It then decompresses the stored
 * config and builds the VMware restore provider that RestoreFiles and the keep-alive handler use.
 * RestoreFiles prepares the VM and gives the dedup restore one target per disk file. It keeps the
 * ESXi session alive with a timer and finally releases the VM, passing whether the restore
 * succeeded. Dedup progress flows back through OnProgressEvent into the controller's progress
 * object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Controllers.BackupRetention;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Vmware.ApiJobProviders;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Resources.Strings;
using Priority.Message.ToHost;

namespace Lannoto.Providers.Controllers.OffsiteControllers
{
    public class VmwareSecondaryRestoreController : BaseSecondaryRestoreController
    {
        /// <summary>
        /// Passed to RestoreVm as its corruption-skipping flag, so the restore runs with it set to
        /// true.
        /// </summary>
        private const bool skipCorruption = true;
        /// <summary>
        /// Handed to RestoreVm as the list of restored files; it is created once here and is not
        /// cleared between runs.
        /// </summary>
        private readonly List<string> restoredFileList;
        /// <summary>
        /// Null until PlatformSpecificCalls assigns it; RestoreFiles, its finally block and the
        /// keep-alive handler all dereference it.
        /// </summary>
        private IVmwareRestoreProvider vmwareRestoreProvider;
        private readonly Contracts.Interfaces.DataTransfer.Dedup.IConfigurationProvider config;

        public VmwareSecondaryRestoreController(Job job, IProviderFactory providerFactory,
            IControllerLoggerPathBuilder controllerLoggerPathBuilder, ILogProviderFactory logProviderFactory,
            ILogProvider logProvider)
            : base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            restoredFileList = new List<string>();
            // The base constructor has already run at this point, so ProviderFactory and Logger
            // are available to build the dedup configuration.
            config = providerFactory.DedupProvider.CreateConfigurationProvider(this.ProviderFactory.ProfileFolderProvider, this.Logger);
        }

        /// <summary>
        /// Example: a backup whose host type is WindowsBackupV7, restored on a host with a lower
        /// type, throws. A backup below V7 passes whatever the current host is.
        /// </summary>
        protected void CheckVersionCompatibility()
        {
            var backupHistoryOs = this.RestoreData.BackupHistory.HostOperatingSystem;
            var currentOs = this.Job.HostOperatingSystem;

            //important check: after version compatibility break (Backup V7), backup data is not guaranteed to be readable by old VM
            if (backupHistoryOs >= Lannoto.Contracts.Data.HostManagement.HostOperatingSystemType.WindowsBackupV7
                && currentOs < backupHistoryOs)
            {
                // The current host type is appended after the platform separator so the message
                // can report which host was found.
                throw new Exception(Messages.ERROR0805_CompatibleHostVMwareRequired + CancelPlatformSplitter.SEPARATOR + currentOs.ToString());
            }
        }

        protected override void PlatformSpecificCalls()
        {
            CheckVersionCompatibility();
            // The first stream wraps the stored, still compressed config bytes, and the second
            // receives the decompressed INI output.
            using (var decompressedConfigStream = new MemoryStream(this.RestoreData.ConfigFile))
            using (var decryptedIniConfigStream = new MemoryStream())
            {
                // Parallelism and algorithm come from the dedup config, and EncKeyBackupLocation
                // is also passed in, so the decompression settings follow that configuration.
                ChannelExpress.Decompress(
                    decompressedConfigStream, 
                    decryptedIniConfigStream, 
                    DedupConfigProvider.DegreeOfParallelism,
                    null,
                    DedupConfigProvider.CompressionAlgorithm,
                    EncKeyBackupLocation,
                    null,
                    this.Logger,
                    true,
                    true);
                this.Log(MethodInfo.GetCurrentMethod().Name, "Config stream decompressed", null);

                // The output stream sits at its end after decompression; without rewinding, the
                // provider would read an empty config.
                decryptedIniConfigStream.Position = 0;
                this.Log(MethodInfo.GetCurrentMethod().Name, "Getting restore provider...", null);
                // The provider gets only the backup file names of entries that are not excluded
                // and are not the config file.
                this.vmwareRestoreProvider =
                    this.ProviderFactory.GetVmwareRestoreProvider(this.Logger,
                        OffsiteRestoreParameters.RestoreToHost,
                        OffsiteRestoreParameters.NewRestoreVmName,
                        decryptedIniConfigStream,
                        OffsiteRestoreParameters.DisableNicCard,
                        config,
                        OffsiteRestoreParameters.DataStoreName,
                        RestoreData.BackupHistory.Files.Where(f => !f.Excluded && f.Key != FileAndFolderNames.ConfigPath).Select(e => e.BackupFileName).ToList(),
                        null);
                this.Log(MethodInfo.GetCurrentMethod().Name, "Got provider", null);
            }
        }

        protected override void RestoreFiles()
        {
            string methodName = MethodInfo.GetCurrentMethod().Name;
            this.Log(methodName, "Entered RestoreFiles...", null);
            this.CheckControllerAbort();
            var successful = false;
            try
            {
                this.Log(methodName, "Preparing restore...", null);

                bool nicReplaced;
                // nicReplaced reports whether the provider swapped the VM's network card, which
                // only triggers a warning below.
                vmwareRestoreProvider.PrepareRestore(out nicReplaced);

                if (nicReplaced)
                {
                    //restore NIC card warning
                    ErrorMessage warn = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), this.Job.ID,
                        ErrorMessageOperationType.Restore, ErrorMessageSeverity.Warning, false);
                    // Recorded as a warning; the restore continues.
                    this.AddErrorMessage(warn, false);
                }

                this.Log(methodName, "Starting to process file list...", null);
                this.ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                // Total is reset here and rebuilt below from the capacity of each restored disk.
                this.ProgressObject.Total = 0;
                // Counts every file entry except the config file.
                this.ProgressObject.FileTotal =
                    this.RestoreData.BackupHistory.Files.Count(file => file.Key != FileAndFolderNames.ConfigPath);

                this.SetProgressObject(this.ProgressObject, false);

                // Free space is checked before any data is transferred, so a shortfall stops the
                // job early.
                FreeSpaceHelper.CheckFreeSpace(this.ProviderFactory, this.OffsiteRestoreParameters, RestoreData.BackupHistory.Files, this.Logger);

                var restore = new Lannoto.Providers.Deduplication.Operations.SecondaryRestore(this.Telemetry)
                {
                    Progress = this.ProgressObject
                };

                // Disposed in the inner finally only when there is no Bus or the restore
                // succeeded.
                var restoreProvider = this.GetSecondaryTargetRestoreProvider();

                var fileTargets = new List<TargetDescriptor>();

                restore.Progress = ProgressObject;
                restore.ProgressEvent += OnProgressEvent;

                foreach (var restoreFile in RestoreData.BackupHistory.Files.Where(file => file.Key != FileAndFolderNames.ConfigPath && !file.Excluded))
                {
                    this.CheckControllerAbort();
                    this.Logger.Trace(this, MethodBase.GetCurrentMethod(),
                        "Processing restore of file: " + restoreFile.SourceFilePath);
                    // The lambda below runs later, so it reads this copy to get the capacity of
                    // its own file.
                    var restoreFileCapture = restoreFile;
                    // The factory is called by the dedup restore with a backup file name. It wraps
                    // the provider's disk stream in a BlockSafeStream with 512-byte blocks sized
                    // to the original disk capacity.
                    fileTargets.Add(new TargetDescriptor(restoreFile.SourceFilePath,
                        backupFilename => new BlockSafeStream(
                            this.vmwareRestoreProvider.GetRestoreStream(backupFilename,
                                this.Job.HostOperatingSystem),
                            512, restoreFileCapture.OriginalDiskCapacity, false, true),
                        restoreFile.Key));

                    // Example: disks of 40 GB and 20 GB give a Total of 60 GB.
                    ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                }

                /*VMware sometimes drops a connection so a session might get invalidated during a long-term job
                 * several minutes into the restore, by a direct request to the API and not sdk.
                 * Therefore we start a timer that every 10 minutes does get the current server time
                 * ignoring the result. This keeps our sdk session alive. This is a trick and it's not clear how
                 * it affects the connection to the API, but described in VMware best practices 
                 * as it does not hurt the API usage.
                 * The benefit of this method is that it does not require specific role permissions to run
                 * unlike the UpdateSessionsIfNeeded method.
                 * Timeout seems to be 30 to 60 minutes
                 */
                using (var keepAlive = new Timer(600000)
                {
                    Enabled = false
                })
                {
                    // The timer is created disabled and started only once the handler is attached;
                    // its first tick comes after 600000 ms, that is 10 minutes.
                    keepAlive.Elapsed += this.EsxiSessionKeepAliveElapsedEvent;
                    keepAlive.Start();

                    // The limit of corrupted blocks comes from a fresh ConfigurationProvider.
                    // Sandbox restores pass no callback, so corruption there adds no warning.
                    var fileIoContext = new RestoreContext(new ConfigurationProvider(this.ProviderFactory.ProfileFolderProvider, this.Logger).MaximumCorruptedBlocks,
                        OffsiteRestoreParameters.SandboxRestore ? null : (Action)AddCorruptionWarning);

                    try
                    {
                        ProgressObject.AllowAbort = true;
                        //dedup will set mode to running
                        ProgressObject.ShowMarquee = false;
                        SetProgressObject(ProgressObject, false);

                        // Starts as null so the finally block can skip cleanup when the
                        // constructor throws.
                        ControlEvents controlEvents = null;
                        try
                        {
                            controlEvents = new ControlEvents(this, this.RestoreDescriptor.Logger);
                            controlEvents.StateChange += DataTransferProgressEvent;

                            this.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Starting VM Offsite Restore");

                            // The copy of all disks happens in this call, and the disk streams are
                            // pulled from the factories built above.
                            restore.RestoreVm(restoreProvider, this.RestoreDescriptor, this.DedupConfigProvider,
                                fileTargets.ToArray(), this.restoredFileList, controlEvents, this.TemporaryFolderProvider,
                                this.OffsiteRestoreParameters.SandboxRestore, false,
                                fileIoContext,
                                skipCorruption,
                                true);
                            this.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "VM Restored successfully");
                        }
                        finally
                        {
                            if (controlEvents != null)
                            {
                                controlEvents.StateChange -= DataTransferProgressEvent;
                                controlEvents.Dispose();
                            }
                        }

                        // Reached only after RestoreVm returned and the control events were
                        // released; this flag later decides how ReleaseRestore behaves.
                        successful = true;
                    }
                    catch (Exception e)
                    {
                        this.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Failed restore VM",
                            WrappedException.Unwrap(e));
                        // On failure the Bus is disposed here. Because successful stays false, the
                        // finally block then leaves restoreProvider undisposed.
                        if (this.Bus != null)
                        {
                            this.Bus.Dispose();
                        }
                        throw;
                    }
                    finally
                    {
                        // stop esxi session keep alive
                        keepAlive?.Stop();
                        // Stops the pings as soon as the restore ends, whether it succeeded or
                        // failed.
                        keepAlive?.Dispose();
                        restore.ProgressEvent -= OnProgressEvent;
                        // The secondary restore provider is disposed on success or when no Bus
                        // exists.
                        if (this.Bus == null || successful)
                        {
                            restoreProvider?.Dispose();
                        }
                    }
                }
            }
            finally
            {
                // release VM, so it can be powered-on if need be
                try
                {
                    this.Log(MethodInfo.GetCurrentMethod().Name, "Releasing restore", null);
                    // Runs even when the restore failed, so the VM is not left held by the
                    // restore.
                    vmwareRestoreProvider.ReleaseRestore(successful);
                    this.Log(MethodInfo.GetCurrentMethod().Name, "Done", null);
                }
                catch (Exception ex)
                {
                    // After a successful restore, a failed release is rethrown. After a failed
                    // restore, it is only logged so the original exception keeps propagating.
                    if (successful)
                    {
                        this.Log(MethodInfo.GetCurrentMethod().Name, "Failed to release restore", ex);
                        throw;
                    }
                    else
                    {
                        this.Log(MethodInfo.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Forwards each dedup progress update to the controller's progress without replacing the
        /// controller's own object reference.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            this.SetProgressObject(args.Progress, false);
        }

        /// <summary>
        /// Runs on the timer thread every 10 minutes; a failed ping is only logged, so it never
        /// interrupts the restore.
        /// </summary>
        private void EsxiSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            try
            {
                vmwareRestoreProvider.GetServerTime();
            }
            catch (Exception e)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Keep alive failed", e);
            }
        }
    }
}
