/*
 * Data-contract serializable pair of a new attached VM's GUID and name; both members are
 * serialized.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Providers.Replication.Data
{
    [DataContract]
    public class ReplicationAttachedVmDetails
    {
        [DataMember]
        public Guid NewAttachedVmGuid { get; set; }

        [DataMember]
        public string NewAttachedVmName { get; set; }
    }
}
