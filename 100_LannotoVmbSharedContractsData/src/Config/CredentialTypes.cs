/*
 * Data-contract enum of credential kinds; userAccount and networkAccount share the values of
 * UserAccount and Network, so they are not separate kinds.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    public enum CredentialTypes
    {
        [EnumMember]
        UserAccount,
        [EnumMember]
        Network,
        [EnumMember]
        S3Account,
        // The offsite server library's (264) names.
        userAccount = UserAccount,
        networkAccount = Network,
    }
}
