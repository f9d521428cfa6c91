/*
 * Answers a rollback request with whether the rollback is in progress, or with an error through
 * the base exception constructor.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
    [DataContract]
    public class ReplicationPerformRollbackResponse : Obs.SharedContracts.Service.Data.Responses.BaseResponse
    {
        public ReplicationPerformRollbackResponse()
        {
            
        }

        public ReplicationPerformRollbackResponse(Exception ex) : base(ex) { }

        public ReplicationPerformRollbackResponse(bool rollbackInProgress)
        {
            RollbackInProgress = rollbackInProgress;
        }

        [DataMember]
        public bool RollbackInProgress { get; set; }
    }
}
