/*
 * Data-contract enum of credential kinds: user account (0), network (1) or S3 account (2).
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public enum CredentialTypes
    {
        [EnumMember]
        UserAccount,
        [EnumMember]
        Network,
        [EnumMember]
        S3Account
    }
}
