/*
 * Data-contract enum of backup location kinds, numbered implicitly from Unknown (0) to GCStorage
 * (8). New members belong at the end so that existing numbers keep their meaning.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public enum LocationType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Local,
        [EnumMember]
        Network,
        [EnumMember]
        Server,
        [EnumMember]
        DriveRotation,
        [EnumMember]
        Cloud,
        [EnumMember]
        DataStore,
        [EnumMember]
        S3,
        [EnumMember]
        GCStorage
    }
}
