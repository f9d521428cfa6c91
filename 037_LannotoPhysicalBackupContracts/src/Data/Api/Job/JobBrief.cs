/*
 * State of one job as shown to callers: its id, operation type, status, abort and cancel flags,
 * visibility and progress.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Job
{
    public class JobBrief
    {
        /// <summary>
        /// Progress starts as an empty ProgressBrief, so it is not null on a new object until
        /// replaced.
        /// </summary>
        public JobBrief()
        {
            Progress = new ProgressBrief();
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
