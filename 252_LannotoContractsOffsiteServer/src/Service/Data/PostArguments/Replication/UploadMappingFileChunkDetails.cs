/*
 * Pairs one file transfer id with one mapping block's details as the argument for uploading a
 * chunk. The constructor that takes arguments refuses an empty id or a null block.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication
{
    using System;
    using System.Runtime.Serialization;

    using Lannoto.Contracts.Data.Replication;

    [DataContract]
    public class UploadMappingFileChunkDetails
    {
        [DataMember]
        public Guid FileTransferId { get; set; }

        [DataMember]
        public ReplicationMappingBlockDetails BlockDetails { get; set; }

        public UploadMappingFileChunkDetails(Guid fileTransferGuid, ReplicationMappingBlockDetails mappingBlock)
        {
            // The id is checked before the block, so when both are bad the caller gets
            // ArgumentException rather than ArgumentNullException. The text passed becomes the
            // exception message, not the parameter name.
            if (fileTransferGuid == Guid.Empty)
            {
                throw new ArgumentException("fileTransferGuid");
            }

            if (mappingBlock == null)
            {
                throw new ArgumentNullException("mappingBlock");
            }

            this.FileTransferId = fileTransferGuid;
            this.BlockDetails = mappingBlock;
        }

        /// <summary>
        /// Empty constructor is used to serialize/deserialize the data.
        /// Do not use directly! Use the one that takes arguments
        /// </summary>
        public UploadMappingFileChunkDetails()
        {
        }
    }
}
