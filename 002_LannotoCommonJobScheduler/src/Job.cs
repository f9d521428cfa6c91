using Lannoto.Common.JobScheduler.Interfaces;
using System;
using System.Threading;

namespace Lannoto.Common.JobScheduler
{
	public class Job : IJob
	{

		public Guid JobId;
		public DateTime LastRun;
		public TimeSpan? Schedule;
		public bool RunOnce;
		public bool AlreadyRun;
		public bool JobCompleted;
		public bool AllowConcurrentJobs;
		public CancellationTokenSource CancelSource;
		public CancellationToken CancelToken;


		/// <summary>
		/// This contructor starts a job once
		/// </summary>
		public Job(bool allowConcurrentJobs, CancellationToken? cancelToken)
		{
			if (cancelToken.HasValue)
			{
				// Linking means cancelling the caller's token also cancels this job.
				CancelSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken.Value);
				CancelToken = CancelSource.Token;

			}
			else
			{
				CancelSource = new CancellationTokenSource();
				CancelToken = CancelSource.Token;

			}
			AllowConcurrentJobs = allowConcurrentJobs;
			RunOnce = true;
			JobId = Guid.NewGuid();
		}

		/// <summary>
		///  Start a job on a interval
		/// </summary>
		/// <param name="allowConcurrentJobs">Allows lastrun to be called when already executing</param>
		public Job(bool allowConcurrentJobs, TimeSpan schedule)
		{
			AllowConcurrentJobs = allowConcurrentJobs;
			Schedule = schedule;
			LastRun = DateTime.Now;
			JobId = Guid.NewGuid();
			CancelSource = new CancellationTokenSource();
			CancelToken = CancelSource.Token;

		}

		/// <summary>
		///  Start job at a specific time
		/// </summary>
		public Job(bool allowConcurrentJobs, string timeToRun, TimeSpan schedule)
		{
			AllowConcurrentJobs = allowConcurrentJobs;
			Schedule = schedule;
			LastRun = CalculateLastRunTime(timeToRun, schedule);
			JobId = Guid.NewGuid();
			CancelSource = new CancellationTokenSource();
			CancelToken = CancelSource.Token;

		}

		/// <summary>
		/// Executes job once
		/// </summary>
		public void Start()
		{
			JobCompleted = false;
			try
			{
				object completed = this.DoWork();
				JobCompleted = true;
				this.Completed(completed);
			}
			finally
			{
				JobScheduler.Instance.JobFinished(JobId);
				// A fresh id is issued only after the scheduler has been told the old one finished, so
				// every run gets its own id.
				JobId = Guid.NewGuid();
				CancelSource.Dispose();

				// The disposed source cannot be used again, so repeating jobs need a new one before
				// their next run.
				if (!RunOnce)
				{
					CancelSource = new CancellationTokenSource();
					CancelToken = CancelSource.Token;

				}
			}


		}

		/// <summary>
		/// should do all the work of the job
		/// </summary>
		public virtual object DoWork()
		{
			if (CancelToken.IsCancellationRequested)
			{
				Console.WriteLine("Received cancel request");
			}
			else
			{
				Console.WriteLine("Job executed");
			}
			return new object();
		}


		/// <summary>
		/// Occurs after the job has finished executing in the doWork method
		/// </summary>
		/// <param name="resultObj"></param>
		public virtual void Completed(object resultObj)
		{
			Console.WriteLine("Executed completed method, with result object: " + resultObj.ToString());
		}

		/// <summary>
		/// rule to determine if job can run while jobs are already queued to run
		/// </summary>
		public virtual bool ShouldQueue()
		{
			return false;
		}

		public void AbortJob()
		{
			// Cancelling only sets the token. DoWork has to check CancelToken for the job to stop.
			CancelSource.Cancel();
		}

		public bool CanRunConcurrently()
		{
			return AllowConcurrentJobs;
		}

		public DateTime CalculateLastRunTime(string timeToRun, TimeSpan schedule)
		{
			DateTime now = DateTime.Now;
			DateTime runDay = DateTime.Now.AddDays(1);
			TimeSpan nowTime = TimeSpan.Parse(now.ToString("HH:mm"));
			TimeSpan timeToExecute = TimeSpan.Parse(timeToRun);

			// At or after the target minute, the first run moves to tomorrow. Seconds are dropped
			// because only "HH:mm" is compared.
			int compare = nowTime.CompareTo(timeToExecute);
			DateTime startTime;
			if (compare == 1)
			{
				startTime = new DateTime(runDay.Year, runDay.Month, runDay.Day, timeToExecute.Hours, timeToExecute.Minutes,
					0);
			}
			else if (compare == 0)
			{
				startTime = new DateTime(runDay.Year, runDay.Month, runDay.Day, timeToExecute.Hours, timeToExecute.Minutes,
					0);
			}
			else
			{
				startTime = new DateTime(now.Year, now.Month, now.Day, timeToExecute.Hours, timeToExecute.Minutes,
					0);
			}
			// Subtracting the interval makes LastRun plus Schedule land on the first run time. For
			// example, with timeToRun "09:30", a one hour schedule and the time now 08:00, the job
			// starts today at 09:30 and LastRun is 08:30.
			return startTime.Add(-schedule);
		}

		public void UpdateLastRunTime()
		{
			if (Schedule.HasValue)
				LastRun = LastRun.Add(Schedule.Value);
		}
	}
}
