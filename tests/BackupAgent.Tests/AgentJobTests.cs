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
using Lannoto.Providers.Controllers.CdpLocalControllers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Newtonsoft.Json;
using Xunit;

namespace BackupAgent.Tests
{
    /// <summary>The agent's jobs, each asked over its net.tcp service as the engine asks them.</summary>
    public class AgentJobTests : IClassFixture<AgentFixture>
    {
        private const string VmId = "11111111-2222-3333-4444-555555555555";
        private readonly AgentFixture agent;

        public AgentJobTests(AgentFixture agent)
        {
            this.agent = agent;
        }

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
            agent.Call(proxy => result = proxy.TestConnection());

            Assert.Equal(ServiceReturnResult.Success, result.ReturnResult);
            Assert.False(string.IsNullOrEmpty(result.ReturnData.ProtocolVersion));
        }

        [Fact]
        public void TwoWayTestFailsWhenNoEngineAnswersTheCallBack()
        {
            ServiceReturn<BackupAgentConnectionStatus> result = null;
            agent.Call(proxy => result = proxy.TestConnection2Way("token", "ba-1", "agent-1"));

            Assert.Equal(ServiceReturnResult.Fail, result.ReturnResult);
            Assert.Equal(BackupAgentConnectionStatus.TestFailed, result.ReturnData);
        }

        [Fact]
        public void ConfigurationSentByTheEngineIsLoaded()
        {
            var cache = new ConfigCacheDatabase
            {
                SyncVersionGuid = Guid.NewGuid(),
                StoreService = new StoreServiceConfig { Id = Guid.NewGuid().ToString(), Address = "127.0.0.1" }
            };
            cache.Host.Add(new Lannoto.Contracts.Data.ConfigCache.Host { Id = "host-1", ManagedByBackupAgentId = "ba-1", HostName = "hv1", HostType = HostType.HyperV, ClusterFk = "cluster-1", HostOperatingSystemType = HostOperatingSystemType.WindowsServer2012R2 });
            cache.VirtualMachine.Add(new Lannoto.Contracts.Data.ConfigCache.VirtualMachine { Id = "vm-db-1", VirtualMachineSystemId = VmId, VirtualMachineName = "vm1", HostId = "host-1" });

            // The pairing record that the engine's two-way test leaves (the scheduler's sync reads
            // which agent this node is); no engine runs here to make it.
            var credentials = agent.Container.Resolve<IServiceCredentialManagement>();
            var profile = agent.Container.Resolve<IProfileFolderProvider>("ProfileFolderProvider");
            credentials.SaveBackupAgentTwoWaySessionData(profile.TokensFolderParent, profile.BackupAgentTwoWaySessionData,
                new BackupAgentTwoWaySessionData { Address = "127.0.0.1", AuthenticationToken = "token", BackupAgentId = new Dictionary<string, string> { { "2", "ba-1" } } });

            ServiceReturn result = null;
            try
            {
                agent.Call(proxy => result = proxy.LoadConfigCache(JsonConvert.SerializeObject(cache)));
            }
            finally
            {
                credentials.DeleteBackupAgentTwoWaySessionData();
            }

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
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (jobCache.Get(job.ID) == null && DateTime.UtcNow < deadline)
            {
                System.Threading.Thread.Sleep(100);
            }

            Assert.NotNull(jobCache.Get(job.ID));
        }

        [Fact]
        public void ControllerManagerPicksTheHyperVControllerByHostGeneration()
        {
            var manager = agent.Container.Resolve<IOperationControllerManager>("OperationControllerManager");

            Assert.IsType<CdpHyperVBackupController>(manager.GetOperationControllerInstance(HyperVBackup(HostOperatingSystemType.WindowsServer2012R2)));
            Assert.IsType<CdpHyperVBackupControllerRct>(manager.GetOperationControllerInstance(HyperVBackup(HostOperatingSystemType.WindowsServer2016)));
        }

        [Fact]
        public void MaintenanceRoutinesAreRefused()
        {
            ServiceReturn<MaintenanceStatus> result = null;
            agent.Call(proxy => result = proxy.PrepareForMaintenanceMode(JobOperationType.RetentionCleanup, new List<JobOperationType>(), new List<JobSubOperationType>()));

            Assert.Equal(ServiceReturnResult.OperationNotAllowed, result.ReturnResult);
        }
    }
}
