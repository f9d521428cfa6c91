/*
 * Updates installation status and details and synchronises data; only SyncData returns a bool
 * result.
 */
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud.Api
{
    public interface IInfrastructure
    {
        void UpdateInstallationStatus(InstallationStatus installationStatus);
        void UpdateInstallationDetails();
        bool SyncData();
    }
}
