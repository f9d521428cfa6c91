/*
 * End-of-upload reply that adds a verification flag and the uploaded file's checksum to the error
 * fields.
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
