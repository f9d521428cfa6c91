/*
 * Answers a destroy request with whether the destroy is in progress, or with an error through the
 * base exception constructor.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
    [DataContract]
    public class ReplicationDestroyResponse : Obs.SharedContracts.Service.Data.Responses.BaseResponse
    {
        public ReplicationDestroyResponse()
        {
            
        }

        public ReplicationDestroyResponse(Exception ex) : base(ex) { }

        public ReplicationDestroyResponse(bool destroyInProgress)
        {
            DestroyInProgress = destroyInProgress;
        }

        [DataMember]
        public bool DestroyInProgress { get; set; }
    }
}
