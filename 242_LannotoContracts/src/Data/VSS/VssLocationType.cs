/*
 * Kinds of VSS location; the hex literals simply count 0 to 4 and are not bit flags.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Vss
{
    [DataContract]
    public enum VssLocationType
    {
        [EnumMember]
        Local           = 0x00_0000,
        [EnumMember]
        Csv             = 0x00_0001,
        [EnumMember]
        MountPoint      = 0x00_0002,
        [EnumMember]
        Smb3            = 0x00_0003,
        [EnumMember]
        Passthrough     = 0x00_0004
    }
}
