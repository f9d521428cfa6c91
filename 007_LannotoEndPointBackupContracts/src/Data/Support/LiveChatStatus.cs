/*
 * Chat states; NONE shares the zero of Available, and OFFLINE shares the two of
 * NoInternetConnection.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Support
{
    public enum LiveChatStatus
    {
        Available,
        Unavailable,
        NoInternetConnection,
        NONE = Available,
        OFFLINE = NoInternetConnection
    }
}
