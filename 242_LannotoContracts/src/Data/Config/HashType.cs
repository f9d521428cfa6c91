/*
 * Data-contract enum of hash choice; NoHash is 0, the default.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public enum HashType
    {
        [EnumMember]
        NoHash,
        [EnumMember]
        Sha384Managed
    }
}
