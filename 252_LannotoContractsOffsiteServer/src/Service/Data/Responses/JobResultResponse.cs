/*
 * Response holding a job id and its operation result. The constructor pre-creates an empty result,
 * but only for instances built in code.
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

        public JobResultResponse()
        {
            Result = new BaseOperationResult();
        }
    }
}
