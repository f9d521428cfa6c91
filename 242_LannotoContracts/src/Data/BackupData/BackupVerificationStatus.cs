/*
 * Data-contract enum of a backup's verification state; NotVerified is 0, so an unset value reads
 * as not verified.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.BackupData
{
    [DataContract]
    public enum BackupVerificationStatus
    {
        [EnumMember]
        NotVerified,
        [EnumMember]
        Verified,
        [EnumMember]
        VerificationFailed,
        [EnumMember]
        NotRequired
    }
}
