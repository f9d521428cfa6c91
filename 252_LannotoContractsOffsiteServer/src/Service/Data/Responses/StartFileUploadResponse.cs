/*
 * Reply that opens an upload, giving the file id that block replies also carry.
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
