/*
 * Tests JobArchivedSync.MarkJobsAsCompleted, which hands finished jobs to the agent through
 * SyncJobHouseKeepingCompleted. The job cache stub records each Update in cached and each
 * DeleteByJobId in removedFromCache. Once the agent's answer is known, these lists show which jobs
 * stay in the cache and which leave. Each test supplies that answer as agentAnswer.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.HistoryCache;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.Data.Sync.Job.History;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Services.Agent.CustomAuth.Proxy;
using Xunit;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;

namespace Management.Tests
{
    /// <summary>
    /// A backup agent hands its finished jobs to the agent, and keeps them in its cache when the
    /// agent does not take them.
    /// </summary>
    public class JobHistorySyncTests
    {
        private readonly List<string> cached = new List<string>();
        private readonly List<string> removedFromCache = new List<string>();

        private JobArchivedSync NewSync(Func<ServiceReturn<JobSyncResult>> agentAnswer)
        {
            var jobCache = Stub.Of<IJobCache>((m, a) =>
            {
                if (m.Name == nameof(IJobCache.Update)) cached.Add(((Job)a[0]).ID);
                // A removal is recorded only when the first argument is a string id.
                if (m.Name == nameof(IJobCache.DeleteByJobId) && a[0] is string id) removedFromCache.Add(id);
                return null;
            });
            // agentAnswer runs on every call, so an answer that throws makes every sync attempt
            // fail.
            var agent = Stub.Of<IAgentCustomAuthService>((m, a) => m.Name == nameof(IAgentCustomAuthService.SyncJobHouseKeepingCompleted) ? agentAnswer() : null);
            var proxyHelper = Stub.Of<IProxyHelper<IAgentCustomAuthService>>((m, a) =>
            {
                ((OpenConnectionDelegate<IAgentCustomAuthService>)a[1])(agent);
                return null;
            });
            // The backup agent id reaches the sync through the default connection details.
            var details = new AgentCustomAuthConnectionDetails { BackupAgentId = "backup-agent-1" };
            var connectionManager = Stub.Of<IConnectionManager>((m, a) => m.Name == nameof(IConnectionManager.GetDefaultConnectionDetails) ? details : null);

            return new JobArchivedSync(new BlankLogProvider(), jobCache, Stub.Of<IErrorRepositoryProvider>((m, a) => null), proxyHelper, connectionManager,
                Stub.Of<IDatabaseProvider<IConfigurationUow>>((m, a) => null));
        }

        private static List<Job> Finished(params string[] ids)
        {
            // Every job is a Restore, so the jobs differ only by id.
            return new List<string>(ids).ConvertAll(id => new Job { ID = id, JobType = new JobType { OperationType = JobOperationType.Restore } });
        }


        [Fact]
        public void JobsTheAgentDoesNotTakeStayInTheCache()
        {
            // The agent is made unreachable by throwing CommunicationException from its call.
            var sync = NewSync(() => throw new CommunicationException("agent unreachable"));

            // Wait blocks until the returned task finishes, so both lists are complete before the
            // asserts run.
            sync.MarkJobsAsCompleted(Finished("job-1", "job-2"), true).Wait();

            // Both jobs are written to the cache, in order, and none is removed.
            Assert.Equal(new[] { "job-1", "job-2" }, cached.ToArray());
            Assert.Empty(removedFromCache);
        }

        [Fact]
        public void OnlyTheJobsTheAgentConfirmsLeaveTheCache()
        {
            // The agent answers Success, confirms only job-1 and returns an empty reset flag list.
            var sync = NewSync(() => new ServiceReturn<JobSyncResult>(ServiceReturnResult.Success, null,
                new JobSyncResult { JobIds = new List<string> { "job-1" }, ResetFlags = new List<Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag>() }));

            sync.MarkJobsAsCompleted(Finished("job-1", "job-2"), true).Wait();

            // job-1 leaves the cache. job-2 is neither removed nor written through Update.
            Assert.Equal(new[] { "job-1" }, removedFromCache.ToArray());
            Assert.Empty(cached);
        }
    }
}
