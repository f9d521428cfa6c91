/*
 * Tells whether a connection is local or remote; Unknown, zero, covers a value never set.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public enum ConnectionType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Local,
        [EnumMember]
        Remote
    }
}
