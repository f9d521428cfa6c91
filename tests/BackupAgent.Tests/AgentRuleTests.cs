/*
 * Tests two rules the agent's jobs depend on. The first test runs two SlidingTimer instances: one
 * whose callback always fails, recording each run time so the retry gaps can be measured, and one
 * whose callback always succeeds, counting its runs. The second test runs JobCacheProvider against
 * a throwaway SQLite file. It checks that a job stays in progress until UpsertJobAsSkipped gives
 * it a result and an end time. Each timer is disposed before any assertion, so no callback can
 * still run while the results are read.
 */
using System;
using System.IO;
using System.Threading;
using Lannoto.Base.Utilities.Timer;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.Providers.History.Cache.Jobs;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Xunit;

namespace BackupAgent.Tests
{
    /// <summary>The rules the agent's jobs rest on: the config download timer and the job cache.</summary>
    public class AgentRuleTests
    {
        [Fact]
        public void ConfigTimerRetriesFailedDownloadsSoonerThanItRepeatsGoodOnes()
        {
            // The callback runs on the timer's thread while this thread polls the count, so the
            // run times go into a concurrent queue.
            var failedRuns = new System.Collections.Concurrent.ConcurrentQueue<DateTime>();
            using (new SlidingTimer(_ => { failedRuns.Enqueue(DateTime.UtcNow); return false; }, 0, 1, 60))
            {
                // A failure is retried after 1 s, then after 2 s: the wait doubles.
                var deadline = DateTime.UtcNow.AddSeconds(30);
                // Polls every 100 ms until three runs are recorded, giving up after 30 s so a
                // timer that never retries fails the asserts instead of hanging the test.
                while (failedRuns.Count < 3 && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(100);
                }
            }
            // The snapshot is taken after the timer is disposed, so the asserts see a fixed set of
            // run times.
            var runs = failedRuns.ToArray();

            var goodRuns = 0;
            using (new SlidingTimer(_ => { Interlocked.Increment(ref goodRuns); return true; }, 0, 1, 60))
            {
                // After a success the next download waits the maximum interval.
                Thread.Sleep(2500);
            }

            Assert.True(runs.Length >= 3, "a failed download was not retried");
            // The 0.9 s and 1.9 s bounds leave 100 ms of slack under the expected 1 s and 2 s gaps
            // for timer and clock granularity.
            Assert.True(runs[1] - runs[0] >= TimeSpan.FromSeconds(0.9));
            Assert.True(runs[2] - runs[1] >= TimeSpan.FromSeconds(1.9));
            // Exactly one good run in 2.5 s: the first one, at once. The next run is pushed out to
            // the maximum interval, far beyond the wait.
            Assert.Equal(1, goodRuns);
        }

        [Fact]
        public void JobCacheKeepsAJobInProgressUntilItHasAResult()
        {
            // A fresh GUID-named path, so CreateNew-style setup never meets an old file; the
            // finally block removes it.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            try
            {
                var cache = new JobCacheProvider(new SqliteProvider(DefaultSources.Main), new ConnectionStringDetails { DataSource = file, Password = "" });
                var job = new Job { ID = Guid.NewGuid().ToString(), JobType = new JobType { OperationType = JobOperationType.Backup } };

                Assert.Equal(job.ID, cache.Insert(job));
                // A newly inserted job is listed only as in progress. Get, which lists jobs with a
                // result, is still empty.
                Assert.Single(cache.GetInProgress());
                Assert.Empty(cache.Get());

                // Gives the job a Failed result. It then moves out of the in-progress list and
                // carries an end time.
                cache.UpsertJobAsSkipped(job, BaseResult.Failed);

                Assert.Empty(cache.GetInProgress());
                Assert.Equal(BaseResult.Failed, Assert.Single(cache.Get()).OperationResult.JobResult);
                Assert.NotNull(cache.Get(job.ID).OperationResult.TimeEnded);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
