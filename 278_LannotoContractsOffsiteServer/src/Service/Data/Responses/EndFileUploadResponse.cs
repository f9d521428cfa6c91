/*
 * Response closing a file upload, with a verification flag and the uploaded file's checksum as a
 * string.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class EndFileUploadResponse : BaseResponse
    {
        [DataMember]
        public bool UploadVerified { get; set; }

        [DataMember]
        public string UploadFileChecksum { get; set; }
    }
}
