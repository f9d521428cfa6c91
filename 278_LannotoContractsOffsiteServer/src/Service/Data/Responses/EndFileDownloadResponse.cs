/*
 * Response closing a file download, reporting whether the download was verified.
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
