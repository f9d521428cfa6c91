/*
 * Answers a booted-status query with a list of replication boot statuses, or with an error through
 * the base exception constructor.
 */
using System.Collections.Generic;
using System;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Contracts.Data.ReplicationSummary;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{    
    public class ReplicationGetBootedStatusResponse : Obs.SharedContracts.Service.Data.Responses.BaseResponse
    {        
        /// <summary>
        /// The list is stored as given, with no null check.
        /// </summary>
        public ReplicationGetBootedStatusResponse(List<ReplicationBootStatus> bootStatus)
        {
            this.ReplicationBootStatus = bootStatus;
        }

        public ReplicationGetBootedStatusResponse()
        {            
        }

        public ReplicationGetBootedStatusResponse(Exception ex) : base(ex)
        {
        }

        /// <summary>
        /// Unlike the other responses here, this property has no DataMember attribute.
        /// </summary>
        public List<ReplicationBootStatus> ReplicationBootStatus { get; set; }
    }
}
