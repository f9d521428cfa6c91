/*
 * Response with a job's identifier and outcome; the constructor fills Result with a new
 * BaseOperationResult, but DataContractSerializer does not run constructors, so deserialized
 * instances hold only what was sent.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Controllers;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class JobResultResponse : BaseResponse
    {
        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public BaseOperationResult Result { get; set; }

        public JobResultResponse() { Result = new BaseOperationResult(); }
    }
}
