/*
 * Runs one job through the JobScheduler singleton and waits for its Completed callback. The test
 * checks that the value DoWork returns is the value handed to Completed.
 */
using System;
using System.Threading;
using Lannoto.Common.JobScheduler;
using Lannoto.Common.Tracing.Sources;
using Xunit;

namespace Common.Tests
{
    public class JobSchedulerTests
    {
        /// <summary>
        /// Completed stores the result and sets the event, which lets the test thread block until
        /// the scheduler has finished the job.
        /// </summary>
        private sealed class SignallingJob : Job
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public object Result;

            public SignallingJob() : base(false, (CancellationToken?)null)
            {
            }

            public override object DoWork() => "done";

            public override void Completed(object resultObj)
            {
                Result = resultObj;
                Done.Set();
            }
        }

        [Fact]
        public void RunOnceJobRunsAndCompletes()
        {
            var scheduler = JobScheduler.Instance;
            // Init is called on the shared singleton with an unregistered trace source before any
            // job is added.
            scheduler.Init(new TraceSource("JobSchedulerTests", register: false));
            var job = new SignallingJob();

            scheduler.AddJob(job);

            // The 20 s bound turns a scheduler that never runs the job into a failed assert rather
            // than a hung test.
            Assert.True(job.Done.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal("done", job.Result);
        }
    }
}
