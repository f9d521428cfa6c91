/*
 * Per-file states within a session VM, sent as "1" to "6". Numbering starts at 1, so a default
 * zero value matches no member and has no wire value.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.BackupServer.Data.Protocol
{
    [DataContract(Namespace = "lannoto-wan-protocol", Name = "vm-file-status")]
    public enum SessionVmFileStatus : uint
    {
        [EnumMember(Value = "1")] Pending = 1,
        [EnumMember(Value = "2")] ClientProcessing = 2,
        [EnumMember(Value = "3")] ServerProcessing = 3,
        [EnumMember(Value = "4")] Finished = 4,
        [EnumMember(Value = "5")] Error = 5,
        [EnumMember(Value = "6")] Restoring = 6
    }
}
