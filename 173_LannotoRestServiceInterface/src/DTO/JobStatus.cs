namespace Lannoto.RestService.Interface.DTO
{
   
    using System.Runtime.Serialization;
    /// <summary>
    /// Defines a DTO representing the status of a particular job.
    /// </summary>
    [DataContract]
    public class JobStatus
    {
        /// <summary>
        /// Gets or sets the job ID.
        /// </summary>
        /// <value>
        /// The Guid of a job which this status represents.
        /// </value>
        [DataMember]
        public string JobId { get; set; }

        /// <summary>
        /// Gets or sets the operation of the job status.
        /// </summary>
        /// <value>
        /// The String text of this operation.
        /// </value>
        [DataMember]
        public string Operation { get; set; }

        /// <summary>
        /// Gets or sets the sub operation of the job status.
        /// </summary>
        /// <value>
        /// The donig-action text of the job this status represents. Example "Transferring files".
        /// </value>
        [DataMember]
        public string SubOperation { get; set; }

        /// <summary>
        /// Gets or sets the percentage the job is done.
        /// </summary>
        /// <value>
        /// The Percentage, 0 - 100% done.
        /// </value>
        [DataMember]
        public int Percentage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the job is abortable.
        /// </summary>
        /// <value>
        /// A boolean state representing whether the user can abort this job running.
        /// </value>
        [DataMember]
        public bool Abortable { get; set; }

        /// <summary>
        /// Gets or sets the status of the job this status represents.
        /// </summary>
        /// <value>
        /// Values can be:
        /// JOB_STATUS_QUEUED
        /// JOB_STATUS_RUNNING
        /// JOB_STATUS_COMPLETED
        /// </value>
        [DataMember]
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the result of the job this status represents.
        /// </summary>
        /// <value>
        /// if still running: NULL
        /// else:             "success", "aborted", "error"
        /// </value>
        [DataMember]
        public string Result { get; set; }

        /// <summary>
        /// Gets or sets the BackupVersionTime of the job this status represents.
        /// </summary>
        /// <value>
        /// The time of the backup version in String, or if irrelevant to this status operation, a NULL.
        /// </value>
        [DataMember]
        public string BackupVersionTime { get; set; }
    }
}
