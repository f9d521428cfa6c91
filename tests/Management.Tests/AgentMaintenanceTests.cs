/*
 * Drives AgentMaintenanceProvider through one routine with two backup agents and checks the
 * combined stage it reports. PrepareForMaintenanceMode reaches each backup agent through the proxy
 * stub. The test then feeds per-agent stages in through UpdateBackupAgentMaintenanceStatus and
 * reads the result from RetrieveLowestMaintenanceStatus. State files go into a temp folder per
 * test instance, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.Maintenance;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Xunit;

namespace Management.Tests
{
    /// <summary>
    /// The agent's view of a maintenance routine across its backup agents, which report their
    /// stages under their own names.
    /// </summary>
    public class AgentMaintenanceTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps tests from sharing a state folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mgmt-agent-maintenance-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // A state save of the provider may still be finishing when the test ends.
            for (var attempt = 0; attempt < 10 && Directory.Exists(folder); attempt++)
            {
                // Tries up to ten times, 100 ms apart, so a delete that meets an open file gives
                // up after about a second instead of failing the test.
                try { Directory.Delete(folder, true); }
                catch (IOException) { System.Threading.Thread.Sleep(100); }
            }
        }

        [Fact]
        public void RoutineReportsTheLowestStageOfItsBackupAgentsWithARunningOneLiftingItToRunning()
        {
            // The provider reads both paths as properties, so the stub matches on their getter
            // names.
            var profileFolder = Stub.Of<IProfileFolderProvider>((m, a) =>
                m.Name == "get_MaintenanceCachePath" ? folder :
                m.Name == "get_MaintenanceStatePath" ? Path.Combine(folder, "agent-state.json") : null);
            // Every backup agent answers Pending to the prepare call. The stages that count come
            // later, from the test.
            var backupAgent = Stub.Of<IBackupAgentService>((m, a) =>
                m.Name == nameof(IBackupAgentService.PrepareForMaintenanceMode) ? new ServiceReturn<MaintenanceStatus>(ServiceReturnResult.Success, null, MaintenanceStatus.MaintenancePending) : null);
            // Runs the delegate passed as the second argument at once with the stub service, so
            // calls the provider makes inside it reach backupAgent synchronously.
            var proxyHelper = Stub.Of<IProxyHelper<IBackupAgentService>>((m, a) =>
            {
                ((OpenConnectionDelegate<IBackupAgentService>)a[1])(backupAgent);
                return null;
            });
            // Any backup agent id gets an empty details stub. The proxy stub looks only at its
            // second argument, so the details are never used.
            var connectionManager = Stub.Of<IConnectionManager>((m, a) => m.Name == nameof(IConnectionManager.GetConnectionByManagedByBackupAgentId) ? Stub.Of<IServiceConnectionDetails>((x, y) => null) : null);
            var provider = new AgentMaintenanceProvider(new BlankLogProvider(), profileFolder, proxyHelper, connectionManager);
            var routine = new MaintenanceRoutine { Id = "routine-1", JobOperationType = JobOperationType.RetentionCleanup, AllowedOperations = new List<JobOperationType>(), AllowedSubOperations = new List<JobSubOperationType>() };

            // Keys are backup agent ids, each mapped to the ids of its jobs.
            Assert.True(provider.PrepareForMaintenanceMode(routine, new Dictionary<string, List<string>>
            {
                { "ba-1", new List<string> { "job-1" } },
                { "ba-2", new List<string> { "job-2" } }
            }, TriggerType.Schedule));
            // Right after prepare the routine reads Starting, even though every backup agent
            // answered Pending.
            Assert.Equal(MaintenanceStatus.Starting, provider.RetrieveLowestMaintenanceStatus("routine-1"));

            provider.UpdateBackupAgentMaintenanceStatus("ba-1", MaintenanceStatus.MaintenanceExecuting);
            provider.UpdateBackupAgentMaintenanceStatus("ba-2", MaintenanceStatus.MaintenanceWaiting);
            // Waiting is the lower of the two stages, but because one agent is executing, the
            // routine reads Running.
            Assert.Equal(MaintenanceStatus.Running, provider.RetrieveLowestMaintenanceStatus("routine-1"));

            provider.UpdateBackupAgentMaintenanceStatus("ba-1", MaintenanceStatus.MaintenanceCompleted);
            provider.UpdateBackupAgentMaintenanceStatus("ba-2", MaintenanceStatus.MaintenanceCompleted);
            // With both agents at Completed, the routine reads Completed.
            Assert.Equal(MaintenanceStatus.Completed, provider.RetrieveLowestMaintenanceStatus("routine-1"));
        }
    }
}
