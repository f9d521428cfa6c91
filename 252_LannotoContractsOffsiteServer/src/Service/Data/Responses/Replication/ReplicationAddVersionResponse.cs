/*
 * Answers an add-version request. It carries either an error through the base exception
 * constructor, or a map from path strings to unsigned 64-bit values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
    [DataContract]
    public class ReplicationAddVersionResponse : Obs.SharedContracts.Service.Data.Responses.BaseResponse
    {
        public ReplicationAddVersionResponse(Exception ex) : base(ex) {}

        /// <summary>
        /// Rejects a null dictionary with ArgumentNullException and any null key with
        /// ArgumentException. The dictionary itself is stored, not a copy.
        /// </summary>
        public ReplicationAddVersionResponse(Dictionary<string, ulong> replicationPathMappings)
        {
            if (replicationPathMappings == null)
            {
                throw new ArgumentNullException("replicationPathMappings");
            }

            if (replicationPathMappings.Any(x => x.Key == null))
            {
                throw new ArgumentException("replicationPathMappings");
            }

            ReplicationPathMappings = replicationPathMappings;
        }

        public ReplicationAddVersionResponse()
        {
            
        }

        [DataMember]
        public Dictionary<string, ulong> ReplicationPathMappings { get; set; }
    }
}
