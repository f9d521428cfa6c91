/*
 * Live chat availability; Available is zero and so the default.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Support
{
    public enum LiveChatStatus
    {
        Available,
        Unavailable,
        NoInternetConnection
    }
}
