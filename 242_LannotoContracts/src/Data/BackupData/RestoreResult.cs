/*
 * Data contract enum of restore outcomes: Success first, then one member for each kind of failure.
 * The serializer writes enums by member name, so renaming a member breaks stored or sent data.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.BackupData
{
    [DataContract]
    public enum RestoreResult
    {
        [EnumMember]
        Success,
        [EnumMember]
        UNCPathError,
        [EnumMember]
        Aborted,
        [EnumMember]
        Exception,
        [EnumMember]
        CannotRename,
        [EnumMember]
        DestroyError,

        [EnumMember]
        MetadataError,

        [EnumMember]
        CopyError,

        [EnumMember]
        LinkError,

        [EnumMember]
        ReverseDeltaError,

        [EnumMember]
        NoFreeSpace
    }
}
