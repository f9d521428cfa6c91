/*
 * Answers a detach request with detaching and detached flags, or with an error through the base
 * exception constructor.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
    [DataContract]
    public class ReplicationDetachResponse : Obs.SharedContracts.Service.Data.Responses.BaseResponse
    {
        public ReplicationDetachResponse(Exception ex) : base(ex)
        {
        }

        /// <summary>
        /// Parameter order is detaching, then detached, which is the reverse of the property
        /// assignments below.
        /// </summary>
        public ReplicationDetachResponse(bool detaching, bool detached)
        {
            Detached = detached;
            Detaching = detaching;
        }

        public ReplicationDetachResponse()
        {
        }

        [DataMember]
        public bool Detaching { get; set; }

        [DataMember]
        public bool Detached { get; set; }
    }
}
