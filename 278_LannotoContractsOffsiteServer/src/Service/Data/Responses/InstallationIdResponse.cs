/*
 * Response carrying an installation identifier as a string, alongside the BaseResponse members.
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
