/*
 * Response that returns an installation id string along with the inherited error fields.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class InstallationIdResponse : BaseResponse
    {
        [DataMember]
        public string InstallationId { get; set; }
    }
}
