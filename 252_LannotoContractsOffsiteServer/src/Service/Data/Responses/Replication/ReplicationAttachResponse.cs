/*
 * Answers an attach request. It tells whether attaching is in progress, whether it finished, and
 * which VM was attached, or it carries an error.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
    [DataContract]
    public class ReplicationAttachResponse : Obs.SharedContracts.Service.Data.Responses.BaseResponse
    {
        public ReplicationAttachResponse(Exception ex) : base(ex)
        {
        }

        /// <summary>
        /// Parameter order is attaching, then attached, then VM id. Swapping the two booleans
        /// compiles without complaint, so call sites must keep this order.
        /// </summary>
        public ReplicationAttachResponse(bool attaching, bool attached, Guid attachedVmId)
        {
            Attached = attached;
            Attaching = attaching;
            AttachedVmId = attachedVmId;
        }

        public ReplicationAttachResponse()
        {
            
        }

        [DataMember]
        public bool Attaching { get; set; }

        [DataMember]
        public bool Attached { get; set; }

        [DataMember]
        public Guid AttachedVmId { get; set; }
    }
}
