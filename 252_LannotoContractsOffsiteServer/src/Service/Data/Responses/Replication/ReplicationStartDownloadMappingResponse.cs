/*
 * Extends the mapping-transfer start response for downloads. It adds the file's size and CRC to
 * the inherited transfer GUID.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
    [DataContract]
    public class ReplicationStartDownloadMappingResponse : ReplicationStartMappingTransferResponse
    {
        /// <summary>
        /// The base GUID constructor is not chained, so the empty-GUID check is repeated here
        /// before FileTransferGuid is set. The size must be at least 1 byte; any CRC value,
        /// including 0, is accepted.
        /// </summary>
        public ReplicationStartDownloadMappingResponse(Guid fileTransferGuid, long fileSizeInBytes, uint crc)
        {
            if (fileTransferGuid == Guid.Empty)
            {
                throw new ArgumentException("fileTransferGuid");
            }

            if (fileSizeInBytes <= 0)
            {
                throw new ArgumentOutOfRangeException("fileSizeInBytes");
            }

            FileTransferGuid = fileTransferGuid;
            FileSizeInBytes = fileSizeInBytes;
            Crc = crc;
        }

        public ReplicationStartDownloadMappingResponse(Exception ex) : base(ex)
        {
        }

        public ReplicationStartDownloadMappingResponse()
        {
            
        }

        [DataMember]
        public long FileSizeInBytes { get; set; }

        [DataMember]
        public uint Crc { get; set; }
    }
}
