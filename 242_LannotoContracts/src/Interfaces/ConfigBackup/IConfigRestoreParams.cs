/*
 * Returned by IConfigRestoreProvider.RestoreConfiguration, exposing only the read-only
 * NewUnzipFolder string.
 */
namespace Lannoto.Contracts.Interfaces.ConfigBackup
{
    public interface IConfigRestoreParams
    {
        string NewUnzipFolder { get; }
    }
}
