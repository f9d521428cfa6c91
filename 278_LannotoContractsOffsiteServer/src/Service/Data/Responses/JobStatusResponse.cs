/*
 * Response reporting a job's controller status and progress; the constructor's defaults, status
 * None and a fresh progress object, apply only to instances built in code, since
 * DataContractSerializer skips constructors.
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

        public JobStatusResponse() { Status = OperationControllerStatus.None; Progress = new BaseProgressObject(); }
    }
}
