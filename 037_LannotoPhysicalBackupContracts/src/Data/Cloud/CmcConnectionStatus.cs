/*
 * Cmc connection states; Connected is zero and so the default.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud
{
    public enum CmcConnectionStatus
    {
        Connected,
        Reconnecting,
        Disconnected,
        NotRegistered
    }
}
