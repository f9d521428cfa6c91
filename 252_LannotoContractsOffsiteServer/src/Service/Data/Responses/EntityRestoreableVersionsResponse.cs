/*
 * Response carrying one restore description per entity, alongside the inherited error fields. The
 * list stays null unless set.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.OffsiteServer.Data;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class EntityRestoreableVersionsResponse : BaseResponse
    {
        [DataMember]
        public List<EntityRestoreDetails> RestoreDetails { get; set; }
    }
}
