/*
 * Answers a request for the latest mapping path. It carries the path and its CRC, or an error, and
 * IsCompleted tells whether either has arrived.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
    [DataContract]
    public class ReplicationGetLatestMappingPathResponse : Obs.SharedContracts.Service.Data.Responses.BaseResponse
    {
        [DataMember]
        public string MappingPath { get; set; }
        
        [DataMember]
        public uint Crc { get; set; }

        public bool IsCompleted
        {
            // True once a path is set or the base ErrorCode is non-null. An instance from the
            // parameterless constructor reports false.
            get { return MappingPath != null || ErrorCode != null; }
        }

        public ReplicationGetLatestMappingPathResponse(Exception ex) : base(ex)
        {
        }

        /// <summary>
        /// Only null is rejected, so an empty path still counts as completed.
        /// </summary>
        public ReplicationGetLatestMappingPathResponse(string mappingPath, uint crc)
        {
            if (mappingPath == null)
            {
                throw new ArgumentNullException("mappingPath");
            }

            MappingPath = mappingPath;
            Crc = crc;
        }

        public ReplicationGetLatestMappingPathResponse() {}
    }
}
