/*
 * Reply to a job start, reporting whether an exclusive operation is already running and, if so,
 * its type.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Jobs;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class StartJobResponse : BaseResponse
    {
        [DataMember]
        public bool ExclusiveOperationRunning { get; set; }
        [DataMember]
        public JobOperationType ExclusiveOperationType { get; set; }
    }
}
