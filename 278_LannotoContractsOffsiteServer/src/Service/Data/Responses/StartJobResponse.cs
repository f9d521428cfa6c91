using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Jobs;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class StartJobResponse : BaseResponse
    {
        /// <summary>
        /// Indicates that the offsite server is unable to start the job because an exclusive
        /// operation is already underway and the new job must wait for the current running operation to finish
        /// </summary>
        [DataMember]
        public bool ExclusiveOperationRunning { get; set; }

        /// <summary>
        /// Only has meaning when ExclusiveOperationRunning is true; it names the operation that is
        /// blocking.
        /// </summary>
        [DataMember]
        public JobOperationType ExclusiveOperationType { get; set; }
    }
}
