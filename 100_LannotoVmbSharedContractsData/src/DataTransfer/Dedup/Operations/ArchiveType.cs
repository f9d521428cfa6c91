using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations
{
    /// <summary>
    /// None is 0; the other member keeps the last backup for weekly, monthly and yearly archives.
    /// </summary>
    [DataContract]
    public enum ArchiveType
    {
        [EnumMember]
        None,
        [EnumMember]
        WeeklyMonthlyYearlyLastBackup,
        // Appended for the offsite server library (264), which names them.
        NoArchive = None,
        [EnumMember] FilesNotArchived = 2,
    }
}
