/*
 * Contract for connecting and disconnecting a socket client and reading its connection state, mode
 * and resync flag.
 */
namespace Lannoto.Contracts.OffsiteServer.Interfaces
{
    public interface IAosCmcSocketClientProvider
    {
        void Connect();
        void Disconnect();
        bool FullReSyncRequired { get; set; }
        bool IsSocketConnected { get; }
        int ActiveMode { get; }
    }
}
