namespace Lannoto.RestService.Interface.Responses
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Lannoto.RestService.Interface.DTO;

    /// <summary>
    /// A Response object which encapsulates a List of <see cref="JobStatus"/> objects.
    /// </summary>
    [DataContract]
    public class JobStatusesResponse : BaseResponse
    {
        /// <summary>        
        /// Gets or sets the list of a job status.
        /// </summary>
        [DataMember]
        public List<JobStatus> Statuses { get; set; }
    }
}
