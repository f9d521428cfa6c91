using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.Serialization;
using Lannoto.Management.Scheduler.Maintenance;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Xunit;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using NetworkBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation;

namespace Management.Tests
{
    /// <summary>
    /// The retention cleanup that the maintenance scheduler starts for one backup location.
    /// </summary>
    public class MaintenanceSchedulerTests
    {
        /// <summary>
        /// Returns the jobs the scheduler queued on its trigger for one StartRetentionCleanup call
        /// on target, with pool as the only pool the configuration knows.
        /// </summary>
        private static List<Job> RetentionJobsFor(BackupLocation target, BackupLocationPool pool)
        {
            // Keys are property getter names ("get_" plus the property), because the unit-of-work
            // stub below looks up the name of the method called on it. The pools stub answers only
            // the Get overload whose first parameter is bool?. The hosts stub answers
            // GetHostManagedById with the same agent id whatever host is asked.
            var repositories = new Dictionary<string, object>
            {
                { "get_BackupLocationPools", Stub.Of<Lannoto.Contracts.Interfaces.Config.Repositories.IBackupLocationPools>((m, a) => m.Name == "Get" && m.GetParameters()[0].ParameterType == typeof(bool?) ? new List<BackupLocationPool> { pool } : null) },
                { "get_BackupAgents", Stub.Of<Lannoto.Contracts.Interfaces.Config.Repositories.IBackupAgents>((m, a) => m.Name == "Get" ? new List<BackupAgent> { new BackupAgent { Id = "local-agent", Address = "127.0.0.1" } } : null) },
                { "get_VirtualMachines", Stub.Of<Lannoto.Contracts.Interfaces.Config.Repositories.IVirtualMachines>((m, a) => m.Name == "GetVmsBase" ? new List<VirtualMachineBase>() : null) },
                { "get_MasterEncryptionKeys", Stub.Of<Lannoto.Contracts.Interfaces.Config.Repositories.IMasterEncryptionKeys>((m, a) => m.Name == "GetAllAvailableKeys" ? new List<string>() : null) },
                { "get_Globals", Stub.Of<Lannoto.Contracts.Interfaces.Config.Repositories.IGlobals>((m, a) => null) },
                { "get_Hosts", Stub.Of<Lannoto.Contracts.Interfaces.Config.Repositories.IHosts>((m, a) => m.Name == "GetHostManagedById" ? "agent-of-host-1" : null) }
            };
            // Any member not in the dictionary answers null, which Stub turns into the return
            // type's default.
            var unitOfWork = Stub.Of<IConfigUow>((m, a) => repositories.TryGetValue(m.Name, out var repository) ? repository : null);
            // Only GetConfigUow is answered; every other config call returns null or a default.
            var config = Stub.Of<IConfig>((m, a) => m.Name == nameof(IConfig.GetConfigUow) ? unitOfWork : null);

            // Both health-monitor overrides are stubs that answer nothing, so reading them gives
            // null or default values.
            var overrides = new Lannoto.Contracts.Data.Overrides.OverrideSettings
            {
                BackupHealthMonitorDisableAbortOverride = Stub.Of<IOverride<string>>((m, a) => null),
                BackupHealthMonitorMaxDurationOverride = Stub.Of<IOverride<int?>>((m, a) => null)
            };
            // The final argument 2 is the value the first fact expects back as the job's
            // HostMaxConcurrency.
            var scheduler = new MaintenanceScheduler(new BlankLogProvider(), config, Stub.Of<IProductBrandManager>((m, a) => null),
                Stub.Of<IDataSerializer>((m, a) => null), Stub.Of<IConfigBackupProvider>((m, a) => null),
                Stub.Of<IOverrideProvider>((m, a) => m.Name == nameof(IOverrideProvider.GetOverrides) ? overrides : null), 2);
            // A new trigger is assigned before the call, so the list read afterwards holds only
            // the jobs this call queued.
            scheduler.MaintenanceTrigger = new MaintenanceEventTrigger();

            scheduler.StartRetentionCleanup(target);

            // ToList takes a snapshot of the trigger's jobs at this point.
            return scheduler.MaintenanceTrigger.Jobs.ToList();
        }

        [Fact]
        public void RetentionOfALocationOnAHostGoesToTheAgentManagingThatHostAndCoversThatLocationOnly()
        {
            // Connected to "host-1", which the hosts stub maps to "agent-of-host-1".
            var onHost = new LocalBackupLocation { ID = "local-1", ConnectedToHost = new Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationParentHost { ID = "host-1" } };
            var share = new NetworkBackupLocation { ID = "share-1" };
            // The pool also holds the share, so that Assert.Single below shows the other location
            // in the pool gets no job of its own.
            var pool = new BackupLocationPool { ID = "pool-1", IsPrimary = true, BackupLocations = new List<BackupLocation> { onHost, share } };

            var job = Assert.Single(RetentionJobsFor(onHost, pool));

            Assert.Equal("agent-of-host-1", job.TargetBackupAgent);
            Assert.Equal(JobOperationType.RetentionCleanup, job.JobType.OperationType);
            Assert.Equal(2, job.HostMaxConcurrency);
            // Assert.Same checks reference identity: the job's parameters hold the very location
            // object that was passed in.
            Assert.Same(onHost, ((RetentionCleanupParameters)job.OperationParameters).CleanupLocation);
        }

        [Fact]
        public void RetentionOfALocationOnNoHostGoesToTheLocalAgent()
        {
            var share = new NetworkBackupLocation { ID = "share-1" };
            var pool = new BackupLocationPool { ID = "pool-1", IsPrimary = true, BackupLocations = new List<BackupLocation> { share } };

            var job = Assert.Single(RetentionJobsFor(share, pool));

            Assert.Equal("local-agent", job.TargetBackupAgent);
        }
    }
}
