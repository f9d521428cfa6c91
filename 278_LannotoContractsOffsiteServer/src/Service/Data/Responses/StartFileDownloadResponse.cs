/*
 * Response opening a file download: the file identifier, its length in a long, its block count and
 * a checksum string for checking the downloaded data.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class StartFileDownloadResponse : BaseResponse
    {
        [DataMember]
        public string FileId { get; set; }

        [DataMember]
        public long FileLength { get; set; }

        [DataMember]
        public long BlockCount { get; set; }

        [DataMember]
        public string Checksum { get; set; }
    }
}
