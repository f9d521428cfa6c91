using System;
using System.Threading;
using Lannoto.Common.JobScheduler;
using Lannoto.Common.Tracing.Sources;
using Xunit;

namespace Common.Tests
{
    public class JobSchedulerTests
    {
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
            scheduler.Init(new TraceSource("JobSchedulerTests", register: false));
            var job = new SignallingJob();

            scheduler.AddJob(job);

            Assert.True(job.Done.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal("done", job.Result);
        }

        private sealed class SignallingTask : JobTask
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();

            public SignallingTask() : base(false, null)
            {
                task = new System.Threading.Tasks.Task(() => Done.Set());
            }
        }

        [Fact]
        public void JobTasksOfOneTypeRunOneAfterAnother()
        {
            var scheduler = JobScheduler.Instance;
            scheduler.Init(new TraceSource("JobSchedulerTests", register: false));

            var first = new SignallingTask();
            scheduler.AddJob(first);
            Assert.True(first.Done.Wait(TimeSpan.FromSeconds(20)));

            var second = new SignallingTask();
            scheduler.AddJob(second);
            Assert.True(second.Done.Wait(TimeSpan.FromSeconds(20)));
        }
    }
}
