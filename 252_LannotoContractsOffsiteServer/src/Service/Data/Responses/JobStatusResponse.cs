/*
 * Response reporting a job's controller status and progress. Instances built in code start as
 * Pending with an empty progress object. Deserialized ones take the values sent, because
 * constructors do not run.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Controllers;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class JobStatusResponse : BaseResponse
    {
        [DataMember]
        public string JobId { get; set; }
        [DataMember]
        public OperationControllerStatus Status { get; set; }
        [DataMember]
        public BaseProgressObject Progress { get; set; }

        public JobStatusResponse()
        {
            Status = OperationControllerStatus.Pending;
            Progress = new BaseProgressObject();
        }
    }
}
