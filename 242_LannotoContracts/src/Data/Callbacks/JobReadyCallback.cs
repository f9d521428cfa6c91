namespace Lannoto.Contracts.Data.Callbacks
{
    using System.Runtime.Serialization;

    /// <summary>
    ///     Argument specific to JobReadyCallback - sending the job id
    /// </summary>
    [DataContract]
    public class JobReadyCallback
    {
        /// <summary>
        ///     The id of the job whose details were changed.  Empty value means we should refresh everything, e.g. in the case
        ///     where all new jobs were
        ///     created by copying settings from an existing store.
        /// </summary>
        [DataMember]
        public string JobId { get; set; }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="jobId">Id of job whose details were changed</param>
        public JobReadyCallback(string jobId)
        {
            // An empty id tells the receiver to refresh every job, not one job.
            this.JobId = jobId;
        }
    }
}
