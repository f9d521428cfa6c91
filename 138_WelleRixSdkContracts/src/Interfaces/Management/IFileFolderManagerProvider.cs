/*
 * Exposes read-only paths for the log folder, per-product log files and the cache folder. It also
 * gives paths for cached items such as authentication, configuration parameters, rules of
 * engagement and previous infrastructure.
 */
namespace WelleRix.Sdk.Contracts.Interfaces.Management
{
    public interface IFileFolderManagerProvider
    {
        string LogFolder { get; }
        string BaasLogFile { get; }
        string CacheFolder { get; }
        string AuthenticationCacheFile { get; }
        string ConfigurationParameters { get; }
        string PreConfiguredRegionInstance { get; }
        string Roe { get; }
        string PreviousInfrastructure { get; }
        string FreeSpaceDelta { get; }
        string OfficeLogFile { get; }
        string PhysicalServerLogFile { get; }
        string EndpointLogFile { get; }
        string VmBackupLogFile { get; }
        string MpmLogFile { get; }
    }
}
