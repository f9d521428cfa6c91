/*
 * Data-contract enum choosing whether old GFS backups are deleted (0) or archived (1).
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Cdp
{
    [DataContract]
    public enum GfsArchivalPolicy
    {
        [EnumMember]
        DeleteOldBackups,
        [EnumMember]
        ArchiveOldBackups
    }
}
