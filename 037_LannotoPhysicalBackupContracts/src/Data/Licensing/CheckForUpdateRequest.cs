/*
 * Update check request: brand code, current version, and whether the check was automatic.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Licensing
{
    public class CheckForUpdateRequest
    {
        public string BrandCode { get; set; }
        public string CurrentVersion { get; set; }
        public bool AutomaticCheckForUpdates { get; set; }
    }
}
