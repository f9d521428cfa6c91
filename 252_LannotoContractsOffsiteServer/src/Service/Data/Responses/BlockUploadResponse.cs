/*
 * Serializable acknowledgement of one uploaded block, matching the download reply but without data
 * bytes. It does not derive from BaseResponse, so it carries no error code.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.OffsiteServer.Data.BlockTransfer;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class BlockUploadResponse
    {
        [DataMember]
        public string FileId { get; set; }
        [DataMember]
        public BlockTransferResult Result { get; set; }
        [DataMember]
        public int SequenceNumber { get; set; }
        [DataMember]
        public long Offset { get; set; }
    }
}
