using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.DataTransfer
{
    /// <summary>
    /// Values skip 3 and 5, so casting those numbers gives no named reason; keep existing numbers
    /// fixed.
    /// </summary>
    [DataContract]
    public enum FullBackupReason
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        First = 1,
        [EnumMember]
        DeltaRollOver = 2,
        [EnumMember]
        SizeDecrease = 4,
        [EnumMember]
        CompSettingsChange = 6,
        [EnumMember]
        UpgradeForced = 7,
        [EnumMember]
        MaliciousDelta = 8,
        // Appended for the backup data manager (218): the full copy that starts a yearly group.
        [EnumMember]
        YearlyGroup = 9,
        // The Hyper-V RCT backup controller's (254) name for a file with no full-backup reason.
        NotApplicable = None
    }
}
