/*
 * Reply that opens a download: the file id, which block replies also carry, plus the file length,
 * block count and checksum.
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
