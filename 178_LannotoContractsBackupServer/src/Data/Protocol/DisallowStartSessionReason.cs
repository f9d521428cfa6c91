/*
 * Gives the reason a session start was refused, through StartSession out parameters; None is 0,
 * the default value.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.BackupServer.Data.Protocol
{
    [DataContract]
    public enum DisallowStartSessionReason
    {
        [EnumMember] None = 0,
        [EnumMember] ExistingSessionForUserHost = 1,
        [EnumMember] Error = 2
    }
}
