/*
 * Drives one running backup agent, shared through an xUnit class fixture, over its net.tcp service
 * as the engine would. Each test sends calls through AgentFixture.Call, which blocks until the
 * call returns. Tests that need the engine side start an EngineCustomAuthHost to answer the
 * agent's callbacks and serve configuration. Pairing records and loaded configuration persist in
 * the shared agent, so tests that pair remove the pairing in a finally block. Job outcomes are
 * seen by polling the agent's job cache until a deadline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Contracts.Data.CredentialManagement;
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.HistoryCache;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Services.BackupAgent.Worker.Helpers;
using Lannoto.Providers.Controllers.CdpLocalControllers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Newtonsoft.Json;
using Xunit;

namespace BackupAgent.Tests
{
    /// <summary>The agent's jobs, each asked over its net.tcp service as the engine asks them.</summary>
    public class AgentJobTests : IClassFixture<AgentFixture>
    {
        /// <summary>
        /// The same VM system id is used by every job built below and by the VM records in each
        /// test's configuration, so jobs and configuration refer to the same machine.
        /// </summary>
        private const string VmId = "11111111-2222-3333-4444-555555555555";
        /// <summary>
        /// xUnit creates one fixture for this class and hands it to every test. Whatever one test
        /// leaves in the agent is seen by the tests that run after it, in any order.
        /// </summary>
        private readonly AgentFixture agent;

        public AgentJobTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        /// <summary>
        /// Each call builds a new job with a fresh GUID id, so job cache lookups never find another
        /// test's job. The host OS argument decides which controller is picked (see the controller
        /// manager test). The host-1, vm-db-1 and cluster-1 ids match the configuration of the
        /// config cache test. The backup test points them elsewhere.
        /// </summary>
        private static Job HyperVBackup(HostOperatingSystemType hostOs) => new Job
        {
            ID = Guid.NewGuid().ToString(),
            HostId = "host-1",
            HostName = "hv1",
            HostType = HostType.HyperV,
            HostOperatingSystem = hostOs,
            VirtualMachineDbId = "vm-db-1",
            VirtualMachineSystemId = VmId,
            VmName = "vm1",
            ClusterId = "cluster-1",
            JobType = new JobType { OperationType = JobOperationType.Backup },
            TriggerType = TriggerType.Manual,
            OperationParameters = new BackupParameters()
        };

        [Fact]
        public void ConnectionTestIsAnsweredOnTheLoopbackPort()
        {
            ServiceReturn<BackupAgentTestConnectionResult> result = null;
            // Call waits for the work to finish, so result is set by the time it is asserted.
            agent.Call(proxy => result = proxy.TestConnection());

            Assert.Equal(ServiceReturnResult.Success, result.ReturnResult);
            Assert.False(string.IsNullOrEmpty(result.ReturnData.ProtocolVersion));
        }

        [Fact]
        public void TwoWayTestFailsWhenNoEngineAnswersTheCallBack()
        {
            ServiceReturn<BackupAgentConnectionStatus> result = null;
            agent.Call(proxy => result = proxy.TestConnection2Way("token", "ba-1", "agent-1"));

            // No engine host is running, so the agent's callback gets no answer and the test
            // reports Fail with TestFailed.
            Assert.Equal(ServiceReturnResult.Fail, result.ReturnResult);
            Assert.Equal(BackupAgentConnectionStatus.TestFailed, result.ReturnData);
        }

        [Fact]
        public void TwoWayTestPairsTheAgentWhenTheEngineAnswersTheCallBack()
        {
            var credentials = agent.Container.Resolve<IServiceCredentialManagement>();
            ServiceReturn<BackupAgentConnectionStatus> result = null;
            BackupAgentTwoWaySessionData pairing;
            // Passing null gives the engine host no configuration to serve; only the callback is
            // needed here.
            using (new EngineCustomAuthHost(agent.Container, null))
            {
                try
                {
                    agent.Call(proxy => result = proxy.TestConnection2Way("token", "ba-1", "agent-1"));
                    // The pairing is read inside the try, because Unpair in the finally deletes
                    // it.
                    pairing = credentials.GetBackupAgentTwoWaySessionData();
                }
                finally
                {
                    // This runs even if a call throws, so the shared agent is never left paired
                    // for later tests.
                    Unpair();
                }
            }

            Assert.Equal(ServiceReturnResult.Success, result.ReturnResult);
            Assert.Equal(BackupAgentConnectionStatus.Passed, result.ReturnData);
            // The agent keeps where the engine answered, its token and this node's agent id.
            Assert.Equal("127.0.0.1", pairing.Address);
            Assert.Equal("token", pairing.AuthenticationToken);
            // The agent ids are keyed by the agent's service name, which the fixture sets to "2".
            Assert.Equal("ba-1", pairing.BackupAgentId["2"]);
        }

        [Fact]
        public void PairedAgentDownloadsItsConfigurationFromTheEngine()
        {
            var cache = new ConfigCacheDatabase
            {
                SyncVersionGuid = Guid.NewGuid(),
                StoreService = new StoreServiceConfig { Id = Guid.NewGuid().ToString(), Address = "127.0.0.1" }
            };
            // The host is managed by ba-2, the same id the agent is paired as below, so the
            // downloaded configuration carries a host for this agent.
            cache.Host.Add(new Lannoto.Contracts.Data.ConfigCache.Host { Id = "host-2", ManagedByBackupAgentId = "ba-2", HostName = "hv2", HostType = HostType.HyperV, HostOperatingSystemType = HostOperatingSystemType.WindowsServer2012R2 });
            var c = agent.Container;
            // The config download timer's loader, from the parts the installers give the worker.
            var loader = ConfigDownloadHelper.GetConfigLoader(c.Resolve<ILogProvider>("BackupAgentLogProvider"),
                c.Resolve<IProxyHelper<IAgentCustomAuthService>>("AgentCustomAuthProxyHelper"),
                c.Resolve<IDatabaseProvider<IConfigurationUow>>("ConfigurationDatabaseProvider"), c.Resolve<IJobScheduler>(),
                c.Resolve<IConnectionManager>("ConnectionManager"));
            var downloaded = false;
            // Here the engine host serves this cache when the agent asks for its configuration.
            using (new EngineCustomAuthHost(c, cache))
            {
                try
                {
                    // The agent is paired as ba-2 before the loader runs.
                    agent.Call(proxy => proxy.TestConnection2Way("token", "ba-2", "agent-1"));
                    // The worker's timer runs it first 10 s after start; here once, on its own thread.
                    downloaded = System.Threading.Tasks.Task.Factory.StartNew(() => loader(null),
                        System.Threading.Tasks.TaskCreationOptions.LongRunning).GetAwaiter().GetResult();
                }
                finally
                {
                    Unpair();
                }
            }

            Assert.True(downloaded);
            // The downloaded host must now be in the agent's configuration database, resolved by
            // its component name.
            Assert.Contains(c.Resolve<IConfigCacheDatabase>("ConfigurationDatabase").Host, h => h.Id == "host-2");
        }

        /// <summary>
        /// Deletes the two-way session record, then reloads the connection manager so what it holds
        /// matches the unpaired state. Tests that pair call this in finally.
        /// </summary>
        private void Unpair()
        {
            agent.Container.Resolve<IServiceCredentialManagement>().DeleteBackupAgentTwoWaySessionData();
            agent.Container.Resolve<IConnectionManager>("ConnectionManager").Load();
        }

        [Fact]
        public void ConfigurationSentByTheEngineIsLoaded()
        {
            var cache = new ConfigCacheDatabase
            {
                SyncVersionGuid = Guid.NewGuid(),
                StoreService = new StoreServiceConfig { Id = Guid.NewGuid().ToString(), Address = "127.0.0.1" }
            };
            // These ids match what HyperVBackup builds, so this configuration describes the host
            // and VM the default job targets.
            cache.Host.Add(new Lannoto.Contracts.Data.ConfigCache.Host { Id = "host-1", ManagedByBackupAgentId = "ba-1", HostName = "hv1", HostType = HostType.HyperV, ClusterFk = "cluster-1", HostOperatingSystemType = HostOperatingSystemType.WindowsServer2012R2 });
            cache.VirtualMachine.Add(new Lannoto.Contracts.Data.ConfigCache.VirtualMachine { Id = "vm-db-1", VirtualMachineSystemId = VmId, VirtualMachineName = "vm1", HostId = "host-1" });

            // The pairing record that the engine's two-way test leaves (the scheduler's sync reads
            // which agent this node is); no engine runs here to make it.
            var credentials = agent.Container.Resolve<IServiceCredentialManagement>();
            var profile = agent.Container.Resolve<IProfileFolderProvider>("ProfileFolderProvider");
            // The record is saved straight into the profile's tokens folder, keyed "2" like the
            // service name the fixture sets. This stands in for what a real two-way test would
            // write.
            credentials.SaveBackupAgentTwoWaySessionData(profile.TokensFolderParent, profile.BackupAgentTwoWaySessionData,
                new BackupAgentTwoWaySessionData { Address = "127.0.0.1", AuthenticationToken = "token", BackupAgentId = new Dictionary<string, string> { { "2", "ba-1" } } });

            ServiceReturn result = null;
            try
            {
                // The configuration travels as a JSON string, as the engine sends it.
                agent.Call(proxy => result = proxy.LoadConfigCache(JsonConvert.SerializeObject(cache)));
            }
            finally
            {
                // Only the record is deleted here. Unlike Unpair, the connection manager is not
                // reloaded.
                credentials.DeleteBackupAgentTwoWaySessionData();
            }

            // On failure the return message is serialized into the assertion text, so the agent's
            // reason is shown.
            Assert.True(result.ReturnResult == ServiceReturnResult.Success, JsonConvert.SerializeObject(result.ReturnMessage));
            Assert.Contains(agent.Container.Resolve<IConfigCacheDatabase>("ConfigurationDatabase").Host, h => h.Id == "host-1");
        }

        [Fact]
        public void JobSentByTheEngineReachesTheJobManager()
        {
            var job = HyperVBackup(HostOperatingSystemType.WindowsServer2012R2);

            ServiceReturn result = null;
            agent.Call(proxy => result = proxy.AddJob(job));

            Assert.Equal(ServiceReturnResult.Success, result.ReturnResult);
            // The job manager takes the job on a background task and records it in the job cache.
            var jobCache = agent.Container.Resolve<IJobCache>("JobCacheProvider");
            // A job that ends at once leaves the cache again, so the first sighting counts.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            var recorded = false;
            // The condition assigns recorded on each pass. With a 100 ms sleep and a 20 s
            // deadline, there are at most about 200 checks before giving up.
            while (!(recorded = jobCache.Get(job.ID) != null) && DateTime.UtcNow < deadline)
            {
                System.Threading.Thread.Sleep(100);
            }

            Assert.True(recorded);
        }

        [Fact]
        public void BackupSentByTheEngineRunsTheHyperVControllerOnTheVmsFolderLocation()
        {
            // What the engine's configuration holds once a VM of the host has a folder location
            // (its primary pool) and a schedule: the pool, the VM in it, its host.
            var cache = new ConfigCacheDatabase
            {
                SyncVersionGuid = Guid.NewGuid(),
                StoreService = new StoreServiceConfig { Id = Guid.NewGuid().ToString(), Address = "127.0.0.1" }
            };
            // A unique folder under the temp path serves as the local backup location. It is
            // deleted in the finally block.
            var folder = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "agentjob-" + Guid.NewGuid().ToString("N"))).FullName;
            // The folder's drive, as the engine's location page records it.
            var drive = Lannoto.Base.Drives.LocalDrives.GetLogicalDrivesSync().Where(d => folder.StartsWith(d.Name)).OrderByDescending(d => d.Name.Length).First();
            cache.Host.Add(new Lannoto.Contracts.Data.ConfigCache.Host { Id = "host-3", ManagedByBackupAgentId = "ba-3", HostName = "hv3", HostType = HostType.HyperV, MaxConcurrency = 4, ClusterFk = "cluster-3", HostOperatingSystemType = HostOperatingSystemType.WindowsServer2012R2 });
            cache.Cluster.Add(new Lannoto.Contracts.Data.ConfigCache.Cluster { ClusterId = "cluster-3", ClusterName = "hv3", ClusterType = ClusterType.None });
            cache.BackupLocationPool.Add(new Lannoto.Contracts.Data.ConfigCache.BackupLocationPool
            {
                BackupLocationPoolId = "pool-3", IsPrimary = true, IsDefault = true, Label = "folder",
                BackupLocation = new List<Lannoto.Contracts.Data.ConfigCache.BackupLocation>
                {
                    new Lannoto.Contracts.Data.ConfigCache.BackupLocation { BackupLocationId = "location-3", BackupLocationPoolFk = "pool-3", LocationType = LocationType.Local, Directory = folder, DeviceId = drive.DeviceId, VolumeSerialNumber = drive.VolumeSerialNumber }
                }
            });
            // The VM's primary pool key links it to pool-3, whose only location is location-3. The
            // secondary pool list is empty.
            cache.VirtualMachine.Add(new Lannoto.Contracts.Data.ConfigCache.VirtualMachine { Id = "vm-db-3", VirtualMachineSystemId = VmId, VirtualMachineName = "vm3", HostId = "host-3", PrimaryBackupLocationPoolFk = "pool-3", SecondaryBackupLocationPoolFks = new List<string>(), BackupSettings = new VirtualMachineBackupSettings() });
            var job = HyperVBackup(HostOperatingSystemType.WindowsServer2012R2);
            // The default job is pointed at this configuration's host, VM and cluster instead of
            // the host-1 set.
            job.HostId = "host-3";
            job.VirtualMachineDbId = "vm-db-3";
            job.ClusterId = "cluster-3";

            var jobCache = agent.Container.Resolve<IJobCache>("JobCacheProvider");
            Job ended = null;
            // The engine's custom-auth host sets up its store server, which hosts the store services.
            using (new EngineCustomAuthHost(agent.Container, cache))
            {
                try
                {
                    // The calls go in order: pair as ba-3 (the host's managing agent), send the
                    // configuration, then queue the job.
                    agent.Call(proxy => proxy.TestConnection2Way("token", "ba-3", "agent-1"));
                    agent.Call(proxy => proxy.LoadConfigCache(JsonConvert.SerializeObject(cache)));
                    agent.Call(proxy => proxy.AddJob(job));
                    var deadline = DateTime.UtcNow.AddSeconds(60);
                    // The wait continues while the job is not yet in the cache or its result is
                    // still Unknown. A cached job with no OperationResult also ends the wait,
                    // because the null-conditional comparison is then false.
                    while (((ended = jobCache.Get(job.ID)) == null || ended.OperationResult?.JobResult == BaseResult.Unknown) && DateTime.UtcNow < deadline)
                    {
                        System.Threading.Thread.Sleep(200);
                    }
                }
                finally
                {
                    Unpair();
                    System.IO.Directory.Delete(folder, true);
                }
            }

            // The Hyper-V controller ran with the VM's primary pool: it prepared the folder location
            // and opened its store session, then failed at the host (no Hyper-V, VSS or Windows
            // version here; see the README for where).
            Assert.Equal(BaseResult.Failed, ended.OperationResult.JobResult);
            // location-3 as the location used shows that the controller took the VM's primary pool
            // from the loaded configuration.
            Assert.Equal("location-3", ((BackupOperationResult)ended.OperationResult).LocationUsed.ID);
        }

        [Fact]
        public void ControllerManagerPicksTheHyperVControllerByHostGeneration()
        {
            var manager = agent.Container.Resolve<IOperationControllerManager>("OperationControllerManager");

            // Windows Server 2012 R2 gets the plain Hyper-V backup controller, and 2016 gets the
            // Rct variant. The choice follows only the job's host OS.
            Assert.IsType<CdpHyperVBackupController>(manager.GetOperationControllerInstance(HyperVBackup(HostOperatingSystemType.WindowsServer2012R2)));
            Assert.IsType<CdpHyperVBackupControllerRct>(manager.GetOperationControllerInstance(HyperVBackup(HostOperatingSystemType.WindowsServer2016)));
        }

        [Fact]
        public void MaintenanceRoutinesAreRefused()
        {
            ServiceReturn<MaintenanceStatus> result = null;
            // The call asks for retention cleanup maintenance with empty lists of operations and
            // sub-operations.
            agent.Call(proxy => result = proxy.PrepareForMaintenanceMode(JobOperationType.RetentionCleanup, new List<JobOperationType>(), new List<JobSubOperationType>()));

            // The agent answers OperationNotAllowed rather than Fail.
            Assert.Equal(ServiceReturnResult.OperationNotAllowed, result.ReturnResult);
        }
    }
}
