/*
 * Declares two operations on one InstallationDetails value, creating it and verifying it. Neither
 * operation returns a result.
 */
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement
{
    public interface IInstallationManager
    {
        void CreateInstallationDetails(InstallationDetails installationDetails);
        void VerifyInstallationDetails(InstallationDetails installationDetails);
    }
}
