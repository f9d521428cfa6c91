/*
 * Data contract for a snapshot set, exposing numeric id, system id and timestamp as public fields.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.VSS
{
    [DataContract]
    public class SetSnapshotDetail
    {
        [DataMember] public long Id;

        [DataMember] public string SystemId;

        [DataMember] public DateTime Timestamp;
    }
}
