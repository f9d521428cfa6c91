/*
 * Data-contract enum of full-backup reasons, built from the bits 1, 2 and 4 but with no Flags
 * attribute.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataTransfer
{
    [DataContract]
    public enum FullBackupReason
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        First = 1 << 0,
        [EnumMember]
        DeltaRollOver = 1 << 1,
        [EnumMember]
        SizeDecrease = 1 << 2,
        /// <summary>
        /// Equals DeltaRollOver | SizeDecrease (2 | 4 = 6); UpgradeForced sets all three bits,
        /// giving 7.
        /// </summary>
        [EnumMember]
        CompSettingsChange = 1 << 1 | 1 << 2,
        [EnumMember]
        UpgradeForced = 1 << 0 | 1 << 1 | 1 << 2,
    }
}
