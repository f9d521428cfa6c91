/*
 * Serializable reply for one downloaded block: the file id, a transfer result, the block bytes, a
 * sequence number and the byte offset in the file.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.OffsiteServer.Data.BlockTransfer;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class BlockDownloadResponse
    {
        [DataMember]
        public string FileId { get; set; }
        [DataMember]
        public BlockTransferResult Result { get; set; }
        [DataMember]
        public byte[] Data { get; set; }
        [DataMember]
        public int SequenceNumber { get; set; }
        [DataMember]
        public long Offset { get; set; }
    }
}
