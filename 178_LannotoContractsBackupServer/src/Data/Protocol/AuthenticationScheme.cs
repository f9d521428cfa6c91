/*
 * Names two authentication schemes that travel as the strings "1" and "2" under the given contract
 * namespace.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.BackupServer.Data.Protocol
{
    [DataContract(Namespace = "lannoto-wan-protocol", Name = "auth-scheme")]
    public enum AuthenticationScheme
    {
        [EnumMember(Value = "1")] Scheme1 = 1,
        [EnumMember(Value = "2")] Scheme2 = 2
    }
}
