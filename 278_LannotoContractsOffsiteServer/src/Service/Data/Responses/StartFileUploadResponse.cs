/*
 * Response opening a file upload, returning the string identifier assigned to the file.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class StartFileUploadResponse : BaseResponse
    {
        [DataMember]
        public string FileId { get; set; }
    }
}
