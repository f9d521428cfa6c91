/*
 * Response listing restore details per entity, each item pairing an entity identifier with its
 * custom file entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.BackupData;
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
