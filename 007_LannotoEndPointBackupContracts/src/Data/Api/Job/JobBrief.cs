/*
 * Describes a job's identity, operation type, status, abort and visibility flags, and its
 * progress.
 */
using System;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.Job
{
	public class JobBrief
	{
		public JobBrief()
		{
			// Progress starts as an empty ProgressBrief, so it is non-null unless a caller later
			// sets it to null.
			this.Progress = new ProgressBrief();
		}

		public string Id { get; set; }

		public JobOperationTypes JobOperationType { get; set; }

		public bool AllowAbort { get; set; }

		public bool Visible { get; set; }

		public ProgressBrief Progress { get; set; }

		public bool Cancelled { get; set; }

		public JobStatus JobStatus { get; set; }
	}
}
