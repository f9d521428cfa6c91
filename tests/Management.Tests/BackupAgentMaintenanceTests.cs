/*
 * Exercises BackupAgentMaintenanceProvider as a backup agent sees a routine. The tests cover which
 * operations it allows, how its stage advances with the job queues it is given, that the stage
 * persists and moves only forward, and how it follows the agent's own stage. NewProvider wires
 * each provider to stubs: stages reported to the agent are recorded in reportedToAgent, and stage
 * queries are answered with agentsStage. Providers built within one test share a single temp
 * folder, which is how the restart test sees the saved state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.Maintenance;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Xunit;

namespace Management.Tests
{
    /// <summary>
    /// A backup agent in a maintenance routine: which jobs it still lets run, how its stage moves
    /// with its job queues, and what it tells the agent.
    /// </summary>
    public class BackupAgentMaintenanceTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mgmt-maintenance-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The agent stub appends the second argument of each UpdateBackupAgentMaintenanceStatus
        /// call here, in call order.
        /// </summary>
        private readonly List<MaintenanceStatus> reportedToAgent = new List<MaintenanceStatus>();
        /// <summary>
        /// The stage the agent stub reports for its routine. A test changes it to None to make the
        /// agent leave maintenance.
        /// </summary>
        private MaintenanceStatus agentsStage = MaintenanceStatus.MaintenanceWaiting;

        public void Dispose()
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        private BackupAgentMaintenanceProvider NewProvider()
        {
            // Both paths point into this instance's folder, so a second provider built by
            // NewProvider reads the state that the first one saved.
            var profileFolder = Stub.Of<IProfileFolderProvider>((method, args) =>
                method.Name == "get_MaintenanceCachePath" ? folder :
                method.Name == "get_MaintenanceStatePath" ? Path.Combine(folder, "state.json") : null);

            var agentService = Stub.Of<IAgentCustomAuthService>((method, args) =>
            {
                if (method.Name == nameof(IAgentCustomAuthService.UpdateBackupAgentMaintenanceStatus))
                {
                    reportedToAgent.Add((MaintenanceStatus)args[1]);
                    return new ServiceReturn();
                }
                if (method.Name == nameof(IAgentCustomAuthService.GetAgentMaintenanceRoutineStatus))
                {
                    return new ServiceReturn<MaintenanceStatus>(ServiceReturnResult.Success, null, agentsStage);
                }
                return null;
            });
            // Runs the connection delegate straight away, so calls to the agent complete
            // synchronously within the test.
            var proxyHelper = Stub.Of<IProxyHelper<IAgentCustomAuthService>>((method, args) =>
            {
                ((OpenConnectionDelegate<IAgentCustomAuthService>)args[1])(agentService);
                return null;
            });
            var connectionDetails = Stub.Of<IServiceConnectionDetails>((method, args) => null);
            // The id is cast to object because IServiceConnectionDetails and string have no common
            // type, and the conditional expression needs one.
            var connectionManager = Stub.Of<IConnectionManager>((method, args) =>
                method.Name == nameof(IConnectionManager.GetDefaultConnectionDetails) ? connectionDetails :
                method.Name == nameof(IConnectionManager.GetBackupAgentId) ? (object)"backup-agent-1" : null);

            return new BackupAgentMaintenanceProvider(new BlankLogProvider(), profileFolder, proxyHelper, connectionManager);
        }

        private static Job JobOf(JobOperationType operationType)
        {
            // SubOperationType None is the sub-operation that the pending test expects to stay
            // allowed.
            return new Job { ID = Guid.NewGuid().ToString(), JobType = new JobType { OperationType = operationType, SubOperationType = JobSubOperationType.None } };
        }

        [Fact]
        public void PendingMaintenanceHoldsBackItsOwnJobTypeAndEveryJobNotAllowed()
        {
            var provider = NewProvider();

            // Restore is the only allowed operation listed, the sub-operation list is empty, and
            // null is passed as the job list.
            var stage = provider.PrepareForMaintenanceMode(JobOperationType.RetentionCleanup,
                new List<JobOperationType> { JobOperationType.Restore }, new List<JobSubOperationType>(), null);

            Assert.Equal(MaintenanceStatus.MaintenancePending, stage);
            // While pending, even the routine's own RetentionCleanup is refused, as is Backup,
            // which is not in the allowed list.
            Assert.False(provider.IsOperationAllowed(JobOperationType.RetentionCleanup));
            Assert.False(provider.IsOperationAllowed(JobOperationType.Backup));
            Assert.True(provider.IsOperationAllowed(JobOperationType.Restore));
            // With an empty allowed sub-operation list, ReplicationAdd is refused but None still
            // passes.
            Assert.False(provider.IsSubOperationAllowed(JobSubOperationType.ReplicationAdd));
            Assert.True(provider.IsSubOperationAllowed(JobSubOperationType.None));
        }

        [Fact]
        public void StageFollowsTheQueuesFromPendingToCompletedAndTheMaintenanceJobThenRuns()
        {
            var provider = NewProvider();
            provider.PrepareForMaintenanceMode(JobOperationType.RetentionCleanup, new List<JobOperationType>(), new List<JobSubOperationType>(), null);

            // A backup still running keeps the stage at Pending.
            provider.SetMaintenanceStatusByJobList(new List<Job> { JobOf(JobOperationType.Backup) }, null);
            Assert.Equal(MaintenanceStatus.MaintenancePending, provider.RetrieveMaintenanceStatus());

            // An empty running list moves Pending to Waiting. Only from this point is
            // RetentionCleanup allowed.
            provider.SetMaintenanceStatusByJobList(new List<Job>(), null);
            Assert.Equal(MaintenanceStatus.MaintenanceWaiting, provider.RetrieveMaintenanceStatus());
            Assert.True(provider.IsOperationAllowed(JobOperationType.RetentionCleanup));

            // The second list holds the maintenance job itself, and its presence moves the stage
            // to Executing.
            provider.SetMaintenanceStatusByJobList(new List<Job>(), new List<Job> { JobOf(JobOperationType.RetentionCleanup) });
            Assert.Equal(MaintenanceStatus.MaintenanceExecuting, provider.RetrieveMaintenanceStatus());

            // When that list is null again after Executing, the stage becomes Completed.
            provider.SetMaintenanceStatusByJobList(new List<Job>(), null);
            Assert.Equal(MaintenanceStatus.MaintenanceCompleted, provider.RetrieveMaintenanceStatus());
        }

        [Fact]
        public void StageNeverMovesBackAndOnlyAForwardStepIsReportedToTheAgent()
        {
            var provider = NewProvider();
            provider.PrepareForMaintenanceMode(JobOperationType.RetentionCleanup, new List<JobOperationType>(), new List<JobSubOperationType>(), null);

            // The second call asks for a step back from Executing to Waiting.
            provider.SetMaintenanceStatus(MaintenanceStatus.MaintenanceExecuting, updateAgent: true);
            provider.SetMaintenanceStatus(MaintenanceStatus.MaintenanceWaiting, updateAgent: true);

            Assert.Equal(MaintenanceStatus.MaintenanceExecuting, provider.RetrieveMaintenanceStatus());
            // Only the forward step reached the agent. The ignored backward call sent nothing.
            Assert.Equal(new[] { MaintenanceStatus.MaintenanceExecuting }, reportedToAgent.ToArray());
        }

        [Fact]
        public void StageSurvivesARestartOfTheBackupAgent()
        {
            var provider = NewProvider();
            // Prepare with an empty job list goes straight to Waiting, and the second provider
            // below reads that stage back.
            provider.PrepareForMaintenanceMode(JobOperationType.RetentionCleanup, new List<JobOperationType>(), new List<JobSubOperationType>(), new List<Job>());

            // A fresh provider over the same folder sees only what the first one saved.
            var restarted = NewProvider();

            Assert.Equal(MaintenanceStatus.MaintenanceWaiting, restarted.RetrieveMaintenanceStatus());
            Assert.Equal(JobOperationType.RetentionCleanup, restarted.GetCurrentMaintenanceJobOperationType());
        }

        [Fact]
        public void AgentThatHasLeftMaintenanceClearsTheBackupAgentsStage()
        {
            var provider = NewProvider();
            provider.PrepareForMaintenanceMode(JobOperationType.RetentionCleanup, new List<JobOperationType>(), new List<JobSubOperationType>(), null);

            // agentsStage still holds its initial MaintenanceWaiting, so the agent counts as being
            // in maintenance.
            Assert.True(provider.IsAgentInMaintenanceMode());

            // Once the agent reports None, the backup agent's own stage also reads None, and
            // Backup is allowed again.
            agentsStage = MaintenanceStatus.None;
            Assert.False(provider.IsAgentInMaintenanceMode());
            Assert.Equal(MaintenanceStatus.None, provider.RetrieveMaintenanceStatus());
            Assert.True(provider.IsOperationAllowed(JobOperationType.Backup));
        }
    }
}
