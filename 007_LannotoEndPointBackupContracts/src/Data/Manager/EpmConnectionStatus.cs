/*
 * Connection states numbered from Disconnected at zero to Connecting at four, with no aliases.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Manager
{
    public enum EpmConnectionStatus
    {
        Disconnected,
        Reconnecting,
        Connected,
        NotRegistered,
        Connecting
    }
}
