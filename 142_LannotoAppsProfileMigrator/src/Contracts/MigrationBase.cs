/*
 * Runs the shared steps for moving a profile from the older v8 installation to v9. These steps
 * check eligibility, disable and later restore the v8 Windows services, stop and start the v9
 * services, archive and extract the v8 profile folder, and launch the management console that
 * matches the starter. The subclass supplies the folder provider and the two service-name lists.
 * The constructor builds its own service provider and hands that same instance to the migration
 * provider. DisableV8Services records each v8 service's start mode and run state before changing
 * it. RestoreV8Services replays only those records, so it has an effect only after
 * DisableV8Services ran on the same instance.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.ProfileMigration;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.ProfileMigration;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lannoto.Common.ProfileMigrator;
using Lannoto.Base.Utilities.FileSystem;

namespace Lannoto.Apps.ProfileMigrator.Contracts
{
    public class MigrationBase
    {
        /// <summary>
        /// Created empty in the constructor and public; nothing in this class adds to it, so any
        /// entries come from subclasses or callers.
        /// </summary>
        public ConcurrentDictionary<string, CloudBackupLocation> failedAzureContainerCreations;

        protected readonly IProfileFolderProvider profileFolderProvider;
        protected readonly IProfileMigrationProvider profileMigrationProvider;
        protected readonly ProductBrandManager productBrandManager;
        private readonly IWindowsServiceProvider windowsServiceProvider;
        private readonly ProfileMigratorStarter profileMigratorStarter;

        public MigrationBase(IProfileFolderProvider profileFolderProvider, ProfileMigratorStarter profileMigratorStarter, string[] v8ServiceNames, string[] v9ServiceNames)
        {
            this.v8ServiceNames = v8ServiceNames;
            this.v9ServiceNames = v9ServiceNames;
            this.profileFolderProvider = profileFolderProvider;
            this.profileMigratorStarter = profileMigratorStarter;

            // Created here, and the same instance is passed to the migration provider below, so
            // both work through one service provider.
            this.windowsServiceProvider = new WindowsServiceProvider();
            this.productBrandManager = new ProductBrandManager(string.Empty);
            this.profileMigrationProvider = new ProfileMigrationProvider(this.profileFolderProvider, windowsServiceProvider);

            this.v8ServicesOldState = new ConcurrentDictionary<string, ServiceStatus>();
            this.failedAzureContainerCreations = new ConcurrentDictionary<string, CloudBackupLocation>();
        }
        private readonly string[] v9ServiceNames;
        private readonly string[] v8ServiceNames;
        /// <summary>
        /// Filled only by DisableV8Services and read only by RestoreV8Services; it is concurrent
        /// because the disable loop writes to it from parallel workers.
        /// </summary>
        private readonly ConcurrentDictionary<string, ServiceStatus> v8ServicesOldState;

        public void InitialChecks()
        {
            Tracer.Trace("Initial Checks", this);

            // The starter picks which status query runs; any starter other than the two handled
            // throws NotSupportedException before any check is made.
            ProfileMigrationSupport migrationSupport = profileMigratorStarter switch
            {
                ProfileMigratorStarter.VMBackup => profileMigrationProvider.GetV8ProfileMigrationStatus(),
                ProfileMigratorStarter.OBServer => profileMigrationProvider.GetOBSV8ProfileMigrationStatus(),
                _ => throw new System.NotSupportedException()
            };

            // The checks run in order and the first failing one throws, so the method returns
            // normally only for a supported profile with enough space that is not yet migrated.
            if (!migrationSupport.IsV8ProfileSupported)
            {
                throw new System.Exception("Profile not supported for migration");
            }

            if (!migrationSupport.HasEnoughSpace)
            {
                throw new System.Exception("Not enough space on disk for migration");
            }

            if (migrationSupport.ProfileAlreadyMigrated)
            {
                throw new System.Exception("Profile has been already migrated");
            }
        }

        public void DisableV8Services()
        {
            try
            {
                Tracer.Trace("Starting process to disable v8 services", this);

                try
                {
                    // Only the first name is probed; First() on an empty list throws a different
                    // InvalidOperationException, which does not match the not-found test, so the
                    // loop below then runs over nothing.
                    Tracer.Trace("Checking if one of the v8 services exists", this);
                    // InvalidOperationException will be thrown if service doesn't exist.
                    ServiceStatus serviceState = windowsServiceProvider.GetServiceStatus(this.v8ServiceNames.First());
                    Tracer.Trace("At least one of the v8 services does exist", this);
                }
                catch (System.Exception ex)
                {
                    Tracer.Trace("Exception when checking if first v8 service exists", ex, this);
                    // Both the exception type and the message text must match for the skip; any
                    // other failure is only traced and the disable loop still runs.
                    if (ex is System.InvalidOperationException && ex.Message.Contains("was not found on computer"))
                    {
                        Tracer.Trace("Skipping disabling of v8 services since first service was not found on computer", this);
                        return;
                    }
                }

                // Services are handled concurrently; TryAdd keeps whichever entry for a name is
                // added first, so a duplicate name never overwrites a recorded state.
                Parallel.ForEach(this.v8ServiceNames, (serviceName) =>
                {
                    ServiceStatus currentServiceStatus = windowsServiceProvider.GetServiceStatus(serviceName);

                    // Recorded before any change, so RestoreV8Services can put back the original
                    // start mode and running state.
                    this.v8ServicesOldState.TryAdd(serviceName, currentServiceStatus);

                    Tracer.Trace($"Current service state of: {serviceName}. Stopped: {currentServiceStatus.IsStopped}, StartType: {currentServiceStatus.StartMode}", this);

                    // Services already disabled keep their mode; a failed start-mode change is
                    // only traced, and the stop below still happens.
                    if (currentServiceStatus.StartMode != ServiceStartMode.Disabled)
                    {
                        Tracer.Trace($"Disabling service {serviceName}", this);
                        bool startTypeSet = windowsServiceProvider.SetServiceStartMode(serviceName, ServiceStartMode.Disabled);
                        if (!startTypeSet)
                        {
                            Tracer.Trace($"Failed to set Service Start Mode for service {serviceName} with status {startTypeSet}", this);
                        }
                    }

                    if (!currentServiceStatus.IsStopped)
                    {
                        Tracer.Trace($"Stopping service {serviceName}", this);
                        windowsServiceProvider.StopService(serviceName, 120 * 1000);
                    }
                });

                Tracer.Trace("Finished disabling and stopping of v8 services", this);
            }
            catch (System.Exception ex)
            {
                // The exception is traced and rethrown, so a failure here reaches the caller.
                Tracer.Trace("An error occurred while disabling the v8 services, continuing...", ex, this);
                throw;
            }
        }

        public void RestoreV8Services()
        {
            // Sets the recorded start mode first, then brings the running state in line with the
            // recorded IsStopped flag, stopping or starting only when the current state differs.
            void SetServiceStatus(string serviceName, ServiceStatus status)
            {
                windowsServiceProvider.SetServiceStartMode(serviceName, status.StartMode);

                if (status.IsStopped)
                {
                    if (windowsServiceProvider.IsServiceRunning(serviceName))
                    {
                        windowsServiceProvider.StopService(serviceName, 120 * 1000);
                    }
                }
                else
                {
                    if (!windowsServiceProvider.IsServiceRunning(serviceName))
                    {
                        windowsServiceProvider.StartService(serviceName, 120 * 1000);
                    }
                }
            }

            try
            {
                Tracer.Trace("Starting process to restore v8 services status", this);

                // Each service is restored in its own try, so one failure is traced and the rest
                // still proceed; if nothing was recorded, the loop does nothing.
                foreach (var kvp in this.v8ServicesOldState)
                {
                    try
                    {
                        string serviceName = kvp.Key;
                        ServiceStatus serviceStatus = kvp.Value;

                        Tracer.Trace($"Restoring service state of {serviceName} to: Stopped: {serviceStatus.IsStopped}, StartType: {serviceStatus.StartMode}", this);

                        SetServiceStatus(serviceName, kvp.Value);
                    }
                    catch (System.Exception ex)
                    {
                        Tracer.Trace("Error occurred while restoring service state of " + kvp.Key + ". Continuing with the others...", ex, this);
                    }
                }

                Tracer.Trace("Finished process to restore the original v8 services status", this);
            }
            catch (System.Exception e)
            {
                // Errors here are only traced and not rethrown, so a failed restore does not stop
                // the caller.
                Tracer.Trace("An error occurred on RestoreV8Services", e, this);
            }
        }

        public virtual void ArchiveV8Profile(string parentPathV8 = null)
        {
            Tracer.Trace("Starting process to archive v8 profile: " + parentPathV8, this);

            // Archives the listed subfolders of the v8 parent folder after the trailing slash is
            // trimmed from the path.
            Lannoto.Common.ProfileMigrator.ProfileMigrator.Archive(parentPathV8.RemoveFinalSlashFromPath(), new List<string> { "BackupData", "Config", "Installers", "Tokens", "MSP" });

            Tracer.Trace("Finished process to archive v8 profile", this);
        }

        public void StopV9Services()
        {
            Tracer.Trace("Starting to stop main services", this);
            // Names are handled one after another, and only services not already stopped are
            // stopped.
            foreach (var serviceName in this.v9ServiceNames)
            {
                Tracer.Trace("Stopping service: " + serviceName, this);
                if (!this.windowsServiceProvider.GetServiceStatus(serviceName).IsStopped)
                {
                    this.windowsServiceProvider.StopService(serviceName, 30 * 1000);
                }
            }
            Tracer.Trace("Finished stopping main services", this);
        }

        public void StartV9Services()
        {
            Tracer.Trace("Starting main services", this);
            foreach (var serviceName in this.v9ServiceNames)
            {
                Tracer.Trace("Starting service: " + serviceName, this);
                // Only disabled services are skipped; the check looks at start mode alone, so a
                // service that is already running is still passed to StartService.
                if (this.windowsServiceProvider.GetServiceStatus(serviceName).StartMode != ServiceStartMode.Disabled)
                {
                    this.windowsServiceProvider.StartService(serviceName, 30 * 1000);
                }
            }
            Tracer.Trace("Finished starting main services", this);
        }

        public virtual void UnzipV8Profile(string parentPath = null, bool deleteArchiveWhenDone = true)
        {
            Tracer.Trace("Starting process to unzip v8 profile", this);

            // The same folder serves as both the archive location and the extraction target;
            // deleteArchiveWhenDone decides whether the archive remains afterwards.
            Lannoto.Common.ProfileMigrator.ProfileMigrator.ExtractArchive(parentPath, parentPath, deleteArchiveWhenDone);

            Tracer.Trace("Finished process to unzip v8 profile", this);
        }

        /// <summary>
        /// These steps do nothing in the base, so a subclass that does not override one skips that
        /// step.
        /// </summary>
        public virtual void CreateAzureContainers()
        {
        }

        public virtual void RenewV8Licenses()
        {
        }

        public virtual void CopyV8Installers()
        {
        }

        public virtual void UninstallV8()
        { }

        public virtual void MarkInstallationAsMigrated()
        { }

        public void OpenV9ManagementConsole()
        {
            Tracer.Trace("Opening VM Backup V9 or OBS V9", this);
            // The console executables are looked up in subfolders next to the running program's
            // own executable.
            string executablePath = Path.GetDirectoryName(Application.ExecutablePath);

            string vmbackupPath = "ManagementTools";
            string obsPath = "ManagementTools.Offsite";

            string vmbackupExe = Path.Combine(executablePath, vmbackupPath, "ManagementConsole.exe");
            string obsExe = Path.Combine(executablePath, obsPath, "OffsiteServer.ManagementConsole.exe");

            // Both paths are built, but only the one matching the starter is checked and launched;
            // a missing file throws instead of silently starting nothing.
            switch (profileMigratorStarter)
            {
                case ProfileMigratorStarter.VMBackup:
                    if (!File.Exists(vmbackupExe))
                    {
                        throw new System.Exception("VM Backup exe could not be found at " + vmbackupExe);
                    }
                    else
                    {
                        System.Diagnostics.Process.Start(vmbackupExe);
                    }
                    break;
                case ProfileMigratorStarter.OBServer:
                    if (!File.Exists(obsExe))
                    {
                        throw new System.Exception("Offsite server exe could not be found at " + obsExe);
                    }
                    else
                    {
                        System.Diagnostics.Process.Start(obsExe);
                    }
                    break;
                default:
                    throw new System.NotSupportedException();
            }

            Tracer.Trace("Finished opening VM Backup V9 or OBS V9", this);
        }

        public virtual void MigrateConfigDatabase()
        { }

        public virtual void VirtualMachineSummaryDatabaseMigration()
        { }

        public virtual void ReplaceDatabases()
        { }

        public virtual void ReplicationSummaryDatabaseMigration()
        { }

        public virtual void MoveRemainingFiles()
        { }
    }
}
