using System.Threading;
using System.Threading.Tasks;

namespace Lannoto.Common.JobScheduler
{
    /// <summary>
    /// This base object should be used to implement a job to run with the job scheduler
    /// </summary>
    public class JobTask : Job
    {
        protected Task task;

        public JobTask(bool allowConcurrentJobs, CancellationToken? cancelToken)
            : base(allowConcurrentJobs, cancelToken)
        {
            if (cancelToken != null)
            {
                // A linked source cancels when either the caller's token or this job's own source
                // is cancelled.
                CancelSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken.Value);
                CancelToken = CancelSource.Token;
            }
            else
            {
                CancelSource = new CancellationTokenSource();
                CancelToken = CancelSource.Token;
            }

            AllowConcurrentJobs = allowConcurrentJobs;
            // JobTask is always run-once and is started by the scheduler without its own thread.
            RunOnce = true;
            task = new Task(() => { });
        }

        /// <summary>
        /// This main code to execute when the job is run.
        /// </summary>
        public override object DoWork()
        {
            // Task.Start schedules the work and returns without waiting; DoWork returns before the
            // work is done.
            task.Start();
            return new object();
        }
    }
}
