/*
 * Data contract enum naming how a restore is carried out. It is serialized by member name, so
 * names must stay stable.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.BackupData
{
    [DataContract]
    public enum RestoreType
    {
        [EnumMember]
        QuickLocalRestore,
        [EnumMember]
        Overwrite,
        [EnumMember]
        Clone,
        [EnumMember]
        FileLevelRestore,
        [EnumMember]
        FireDrill,
        [EnumMember]
        InstantBoot,
    }
}
