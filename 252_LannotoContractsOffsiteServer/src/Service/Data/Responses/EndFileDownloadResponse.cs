/*
 * End-of-download reply that adds a verification flag to the inherited error fields.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class EndFileDownloadResponse : BaseResponse
    {
        [DataMember]
        public bool DownloadVerified { get; set; }
    }
}
