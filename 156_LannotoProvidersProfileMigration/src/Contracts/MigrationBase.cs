/*
 * Runs the shared steps of a profile migration, with subclasses overriding the steps they need.
 * InitialChecks and OpenV9ManagementConsole both branch on the starter value given to the
 * constructor: it picks which migration-status query to run and which management console
 * executable to launch. The stop, start and restart methods go through one WindowsServiceProvider,
 * created in the constructor and also handed to the ProfileMigrationProvider. They act on the
 * service-name arrays in parallel, log any failure and do not throw. Every other step is an empty
 * virtual method, or returns null, until a subclass overrides it. Nothing here enforces the order
 * in which the caller runs the steps.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Dto.ProfileMigration;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.ProfileMigration;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.ProfileMigration.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lannoto.Providers.ProfileMigration.Contracts
{
    /// <summary>
    /// Concrete, not abstract, so it can be created directly; every migration-specific step is then
    /// a no-op.
    /// </summary>
    public class MigrationBase
    {
        #region Variables
        protected readonly IProfileFolderProvider profileFolderProvider;        
        protected readonly ProductBrandManager productBrandManager;
        protected readonly IProfileMigrationProvider profileMigrationProvider;
        /// <summary>
        /// Starts empty in the constructor, and nothing in this class adds to it.
        /// </summary>
        public ConcurrentDictionary<string, CloudBackupLocation> failedAzureContainerCreations;
        private readonly ProfileMigratorStarter profileMigratorStarter;
        /// <summary>
        /// Used only by RestartV8Services. Unlike ServiceNames, it is not checked for null before
        /// the loop.
        /// </summary>
        private readonly string[] v8ServiceNames;
        private readonly IWindowsServiceProvider windowsServiceProvider;
        /// <summary>
        /// Used by StopServices and StartServices. When it is null, both methods return at once
        /// without logging.
        /// </summary>
        private readonly string[] ServiceNames;        
        #endregion

        #region Constructors
        public MigrationBase(IProfileFolderProvider profileFolderProvider, ProfileMigratorStarter profileMigratorStarter, string[] v8ServiceNames, string[] serviceNames)
        {
            this.profileFolderProvider = profileFolderProvider;            
            this.profileMigratorStarter = profileMigratorStarter;
            this.v8ServiceNames = v8ServiceNames;            
            // Created here rather than injected, and reused on the next lines so that status
            // queries and service control share one instance.
            windowsServiceProvider = new WindowsServiceProvider();
            productBrandManager = new ProductBrandManager("");
            profileMigrationProvider = new ProfileMigrationProvider(profileFolderProvider, windowsServiceProvider);
            failedAzureContainerCreations = new ConcurrentDictionary<string, CloudBackupLocation>();            
            ServiceNames = serviceNames;
        }
        #endregion

        #region Methods      
        /// <summary>
        /// Reports failure by throwing, not by returning a value, so the caller must catch to abort
        /// the migration. The support check runs before the space check, so an unsupported profile
        /// is reported even when disk space is also short.
        /// </summary>
        public void InitialChecks()
        {
            Tracer.Trace("Initial Checks", this);
            ProfileMigrationSupport profileMigrationSupport;

            switch (this.profileMigratorStarter)
            {
                case ProfileMigratorStarter.VmbV8Migration:
                    profileMigrationSupport = profileMigrationProvider.GetV8ProfileMigrationStatus();
                    break;
                case ProfileMigratorStarter.ObsV8Migration:
                    profileMigrationSupport = profileMigrationProvider.GetOBSV8ProfileMigrationStatus();
                    break;
                // Any starter value other than the two migration kinds is rejected before a status
                // query is made.
                default:
                    throw new NotSupportedException();
            }
            
            if (!profileMigrationSupport.IsV8ProfileSupported)
            {                                
                throw new Exception("Profile not supported for migration");
            }
            if (!profileMigrationSupport.HasEnoughSpace)
            {                
                throw new Exception("Not enough space on disk for migration");
            }            
        }

        /// <summary>
        /// Stops related v9 services
        /// </summary>
        public void StopServices()
        {            
            // Any exception is logged and swallowed, including the AggregateException that
            // Parallel.ForEach raises when an iteration fails. A failed stop therefore never
            // reaches the caller, and some services may have been left unprocessed.
            try
            {
                if (this.ServiceNames == null)
                {
                    return;
                }

                Tracer.Trace("Stopping Agent services", this);
                Parallel.ForEach(this.ServiceNames, serviceName =>
                {
                    // Only services that are not already stopped get a stop request, so stopped
                    // services cause no extra call.
                    if (windowsServiceProvider.GetServiceStatus(serviceName).IsStopped == false)
                    {
                        windowsServiceProvider.StopService(serviceName, 60000);
                    }
                });
                Tracer.Trace("Finished Stopping Agent services", this);
            }
            catch (Exception ex)
            {
                Tracer.Trace("An error occurred while Stopping Agent services", ex, this);
            }
        }

        /// <summary>
        /// The default reports the host as configured; subclasses override it to change that
        /// answer.
        /// </summary>
        public virtual bool IsHostAlreadyConfigured()
        {
            return true;
        }

        /// <summary>
        /// Starts the v9 services
        /// </summary>
        public virtual void StartServices()
        {
            // Follows the same pattern as StopServices: an early return on a null list, then
            // parallel work whose exceptions are logged and swallowed.
            try
            {
                if (this.ServiceNames == null)
                {
                    return;
                }

                Tracer.Trace("Starting Agent services", this);
                Parallel.ForEach(this.ServiceNames, serviceName =>
                {
                    ServiceStatus serviceStatus = windowsServiceProvider.GetServiceStatus(serviceName);
                    // A service is started only when it is stopped and its start mode is not
                    // Disabled, so services an administrator disabled stay disabled.
                    if (serviceStatus.IsStopped && serviceStatus.StartMode != ServiceStartMode.Disabled)
                    {
                        windowsServiceProvider.StartService(serviceName, 50000);
                    }
                });
                Tracer.Trace("Finished Starting Agent services", this);
            }
            catch (Exception ex)
            {
                Tracer.Trace("An error occurred while Starting Agent services", ex, this);
            }
        }

        public void RestartV8Services()
        {            
            // Exceptions from any iteration are logged and not rethrown, as in the other service
            // methods.
            try
            {
                Tracer.Trace("Restarting v8 Agent services", this);
                Parallel.ForEach(this.v8ServiceNames, serviceName =>
                {
                    // Only running v8 services are restarted; stopped ones stay stopped.
                    if (windowsServiceProvider.GetServiceStatus(serviceName).IsStopped == false)
                    {
                        windowsServiceProvider.RestartService(serviceName);
                    }
                });
                Tracer.Trace("Finished Restarting v8 Agent services", this);
            }
            catch (Exception ex)
            {
                Tracer.Trace("An error occurred while Restarting v8 Agent services", ex, this);
            }
        }

        /// <summary>
        /// Creates the azure containers
        /// </summary>
        public virtual void CreateAzureContainers()
        {            
        }

        /// <summary>
        /// Renews the v8 install licenses.
        /// </summary>
        public virtual void RenewV8Licenses()
        {            
        }

        /// <summary>
        /// Marks the installation as migrated. Marks the DB as migrated in most migrations
        /// </summary>
        public virtual void MarkInstallationAsMigrated()
        {            
        }

        /// <summary>
        /// Deletes the temp folders.
        /// </summary>
        public virtual void DeleteTempFolders()
        {
        }

        /// <summary>
        /// Opens the v9 Management Console.
        /// </summary>
        public void OpenV9ManagementConsole()
        {
            Tracer.Trace("Opening VM Backup V9 or OBS V9", this);

            // Both executable paths are resolved against the folder of the running program. For
            // example, from C:\App\Tool.exe the VM Backup console is
            // C:\App\ManagementTools\ManagementConsole.exe.
            var mainProcessLocation = Path.GetDirectoryName(Application.ExecutablePath);
            var vmbFolderName = "ManagementTools";
            var obsFolderName = "ManagementTools.Offsite";
            var vmbExePath = Path.Combine(mainProcessLocation, vmbFolderName, "ManagementConsole.exe");
            var obsExePath = Path.Combine(mainProcessLocation, obsFolderName, "OffsiteServer.ManagementConsole.exe");

            switch (this.profileMigratorStarter)
            {
                case ProfileMigratorStarter.VmbV8Migration:
                    // Checking first gives an exception that carries the full path the code looked
                    // in, instead of a failure from Process.Start.
                    if (File.Exists(vmbExePath) == false)
                    {
                        throw new Exception("VM Backup exe could not be found at " + vmbExePath);
                    }

                    Process.Start(vmbExePath);
                    break;
                case ProfileMigratorStarter.ObsV8Migration:
                    if (File.Exists(obsExePath) == false)
                    {
                        throw new Exception("Offsite server exe could not be found at " + obsExePath);
                    }
                    Process.Start(obsExePath);
                    break;
                default:
                    // The same starter values as in InitialChecks are accepted here; any other
                    // value throws before a process is started.
                    throw new NotSupportedException();
            }

            Tracer.Trace("Finished opening VM Backup V9 or OBS V9", this);
        }

        /// <summary>
        /// Gets the configured but not backed up properties.
        /// </summary>
        /// <returns></returns>
        public virtual List<VirtualMachineMigratable> GetConfiguredButNotBackedUp()
        {
            // The default is null, not an empty list, so callers that pass this result on to
            // MigrateConfigDatabase or CleanupDatabase get null.
            return null;
        }

        /// <summary>
        /// Migrates the configuration database to v9.
        /// </summary>
        /// <param name="vms">The virtual machine migratables.</param>
        public virtual void MigrateConfigDatabase(List<VirtualMachineMigratable> vms)
        {            
        }

        /// <summary>
        /// Migrates the Virtual Machine summary database to v9.
        /// </summary>
        public virtual void VirtualMachineSummaryDatabaseMigration()
        {            
        }

        /// <summary>
        /// Replaces the temporary databases with the new main ones
        /// </summary>
        public virtual void ReplaceDatabases()
        {            
        }

        /// <summary>
        /// Migrates the Replication Summary database to v9.
        /// </summary>        
        public virtual void ReplicationSummaryDatabaseMigration()
        {            
        }

        /// <summary>
        /// Cleanups the database.
        /// </summary>
        /// <param name="vms">The virtual machines.</param>
        public virtual void CleanupDatabase(List<VirtualMachineMigratable> vms)
        {            
        }

        /// <summary>
        /// No-op by default; subclasses with files to move override it.
        /// </summary>
        public virtual void MoveRemainingFiles()
        {            
        }
        #endregion
    }
}
