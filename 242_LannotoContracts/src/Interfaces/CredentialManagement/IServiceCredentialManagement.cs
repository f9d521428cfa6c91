/*
 * Declares authentication of a local admin with Windows credentials. It also saves and loads an
 * authentication token file and a backup agent's two-way session data. The save methods take a
 * parent folder alongside the file path, while the session data getter and delete take no path at
 * all.
 */
using Lannoto.Contracts.Data.CredentialManagement;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Contracts.Interfaces.CredentialManagement
{
    public interface IServiceCredentialManagement
    {
        HostConnectionResponse AuthenticateLocalAdminUsingWindowsCredentials(string username, string password,
            string domain);

        string GetAuthenticationTokenFromDisk(string sessionTokenPath);
        void SaveAuthenticationTokenToDisk(string tokensFolderParent, string sessionTokenPath, string authenticationToken);
        void SaveBackupAgentTwoWaySessionData(string tokenFolderParent, string sessionDataPath, BackupAgentTwoWaySessionData backupAgentTwoWaySessionData);
        BackupAgentTwoWaySessionData GetBackupAgentTwoWaySessionData();
        void DeleteBackupAgentTwoWaySessionData();
    }
}
