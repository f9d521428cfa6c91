/*
 * Connection states; Registered shares the zero of Connected, and ReConnecting shares the one of
 * Reconnecting.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Cloud
{
    public enum CmcConnectionStatus
    {
        Connected,
        Reconnecting,
        Disconnected,
        NotRegistered,
        ReConnecting = Reconnecting,
        Registered = Connected
    }
}
