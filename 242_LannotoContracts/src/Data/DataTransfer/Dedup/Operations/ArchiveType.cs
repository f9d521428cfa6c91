/*
 * Data-contract enum of archive kinds; Cutoff (2) and GFS (3) lack EnumMember, so they are not
 * members of the data contract.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    [DataContract]
    public enum ArchiveType
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        WeeklyMonthlyYearlyLastBackup = 1,
        Cutoff,
        GFS
    }
}
