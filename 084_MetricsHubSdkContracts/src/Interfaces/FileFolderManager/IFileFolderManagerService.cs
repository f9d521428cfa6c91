/*
 * Exposes read-only paths for logging and for the configuration override file.
 */
namespace Metrics.Hub.Sdk.Contracts.Interfaces.FileFolderManager
{
    public interface IFileFolderManagerService
    {
        string LoggingDirectory { get; }
        string LogFileName { get; }
        string OverrideDirectory { get; }
        string ConfigurationOverrideFilePath { get; }
    }
}
