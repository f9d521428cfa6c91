/*
 * Session states, sent as "1" to "3" on the wire; numbering starts at 1, so zero matches no state.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.BackupServer.Data.Protocol
{
    [DataContract(Namespace = "lannoto-wan-protocol", Name = "session-status")]
    public enum SessionStatus : uint
    {
        [EnumMember(Value = "1")] Running = 1,
        [EnumMember(Value = "2")] Paused = 2,
        [EnumMember(Value = "3")] Rollback = 3
    }
}
