/*
 * Carries a protocol version number and an agent version string.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class TestEpmConnInfo
    {
        public int ProtocolVersion { get; set; }

        public string AgentVersion { get; set; }
    }
}
