/*
 * Data-contract enum of what happens to old backups under a GFS policy; Disabled is fixed at 4,
 * right after Primary (3).
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Cdp
{
    [DataContract]
    public enum GfsArchivalPolicy
    {
        [EnumMember]
        DeleteOldBackups,
        [EnumMember]
        ArchiveOldBackups,
        [EnumMember]
        Undefined,
        [EnumMember]
        Primary,
        // Appended for the engine (221), which names them.
        [EnumMember] Disabled = 4
    }
}
