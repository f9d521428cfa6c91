/*
 * Starts a mapping file transfer by returning the GUID that identifies it, or an error. The
 * download response derives from it.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
    [DataContract]
    public class ReplicationStartMappingTransferResponse : Obs.SharedContracts.Service.Data.Responses.BaseResponse
    {
        /// <summary>
        /// Guid.Empty is rejected, so a successful response always has a real transfer id.
        /// </summary>
        public ReplicationStartMappingTransferResponse(Guid fileTransferGuid)
        {
            if (fileTransferGuid == Guid.Empty)
            {
                throw new ArgumentException("fileTransferGuid");
            }

            FileTransferGuid = fileTransferGuid;
        }

        public ReplicationStartMappingTransferResponse(Exception ex) : base(ex)
        {
        }

        public ReplicationStartMappingTransferResponse()
        {
            
        }

        [DataMember]
        public Guid FileTransferGuid { get; set; }
    }
}
