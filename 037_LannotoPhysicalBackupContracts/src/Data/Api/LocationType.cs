/*
 * Kinds of backup location, with Unknown as the zero default.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api
{
    public enum LocationType
    {
        Unknown = 0,
        Physical = 1,
        Network = 2,
        Server = 3
    }
}
