/*
 * Error codes with fixed explicit values, so a numeric code casts directly to a member.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public enum WindowsErrorTypes
    {
        InvalidNetworkPath = 53,
        NoLongerAvailable = 55,
        InvalidCredentials = 86,
        CannotConnectToPath = 1232
    }
}
