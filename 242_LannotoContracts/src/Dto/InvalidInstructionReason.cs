/*
 * Reasons an instruction is judged invalid, serialized by name; InvalidInstruction is zero and so
 * the default.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public enum InvalidInstructionReason
    {
        [EnumMember]
        InvalidInstruction,
        [EnumMember]
        NoBackupLocationSet,
        [EnumMember]
        NoSuccessfulLocalBackupTaken,
        [EnumMember]
        HostRequiresUpdate,
        [EnumMember]
        LicenseIssue
    }
}
