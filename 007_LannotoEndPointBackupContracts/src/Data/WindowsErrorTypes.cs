/*
 * Windows system error codes by number; only the listed codes have names, and any other code cast
 * to this type has no name.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
    //https://msdn.microsoft.com/en-gb/library/windows/desktop/ms681381(v=vs.85).aspx
    public enum WindowsErrorTypes
    {
        InvalidNetworkPath = 53,
        NoLongerAvailable = 55,
        InvalidNetworkPassword = 86,
        CannotConnectToPath = 1232,
        InvalidCredentials = 1326
    }
}
