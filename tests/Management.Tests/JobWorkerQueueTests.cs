/*
 * Checks JobWorker.EnqueueOrReplace. It either queues a job or puts it in the place of an equal
 * waiting job, returning the replaced job's id or an empty string. The worker comes from Stub.New,
 * and PendingJobs and CurrentCount show the queue afterwards.
 */
using Lannoto.Management.Job.Handler;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Xunit;

namespace Management.Tests
{
    /// <summary>
    /// How a job worker queues jobs that arrive while an equal job still waits.
    /// </summary>
    public class JobWorkerQueueTests
    {
        /// <summary>
        /// Cluster and host are fixed, so these copies differ only by id, machine and target pool.
        /// </summary>
        private static Job OffsiteCopy(string id, string vm, string pool)
        {
            return new Job
            {
                ID = id,
                JobType = new JobType { OperationType = JobOperationType.OffsiteCopy },
                VirtualMachineSystemId = vm,
                ClusterId = "cluster-1",
                HostId = "host-1",
                OperationParameters = new OffsiteCopyParameters { OffsiteBackupLocationPoolId = pool }
            };
        }

        [Fact]
        public void OffsiteCopyOfAMachineToAPoolReplacesTheOneWaitingInItsPlace()
        {
            var worker = Stub.New<JobWorker>();
            worker.EnqueueOrReplace(OffsiteCopy("first", "vm-1", "pool-1"));
            worker.EnqueueOrReplace(OffsiteCopy("other-pool", "vm-1", "pool-2"));

            // Same machine and pool as first, so second takes first's place, while other-pool,
            // with its different pool, is untouched.
            var replaced = worker.EnqueueOrReplace(OffsiteCopy("second", "vm-1", "pool-1"));

            Assert.Equal("first", replaced);
            // second sits ahead of other-pool because it took first's position instead of joining
            // the end of the queue.
            Assert.Equal(new[] { "second", "other-pool" }, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(worker.PendingJobs, j => j.ID)));
        }

        [Fact]
        public void BackupsAreAlwaysQueuedEvenWhenAnEqualOneWaits()
        {
            var worker = Stub.New<JobWorker>();
            var backup = new Job { ID = "b1", JobType = new JobType { OperationType = JobOperationType.Backup }, VirtualMachineSystemId = "vm-1", ClusterId = "c", HostId = "h" };

            // An empty string means nothing was replaced. The second backup matches in type,
            // machine, cluster and host, and is queued as well.
            Assert.Equal(string.Empty, worker.EnqueueOrReplace(backup));
            Assert.Equal(string.Empty, worker.EnqueueOrReplace(new Job { ID = "b2", JobType = backup.JobType, VirtualMachineSystemId = "vm-1", ClusterId = "c", HostId = "h" }));
            Assert.Equal(2, worker.CurrentCount);
        }
    }
}
