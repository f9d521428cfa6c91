/*
 * Declares directory account operations: create an account, check domain membership, read the
 * current domain, and set file-system rights for a user.
 */
namespace Lannoto.Contracts.Interfaces.HostManagement
{
    public interface IActiveDirectory
    {
        /// <summary>
        /// The last three arguments are a separate set of credentials for the authority performing
        /// the action, distinct from the account being created.
        /// </summary>
        bool CreateActiveDirectoryUserAccount(string userName, string password,
            string authDomain, string authUserName, string authPassword);

        /// <summary>
        /// The bool gives the answer; the out message carries text back alongside it.
        /// </summary>
        bool IsUserInDomain(string userName, string domain, string authDomain, string authUserName,
            string authPassword, out string message);

        string GetCurrentDomain();

        /// <summary>
        /// Uses the platform's FileSystemRights and AccessControlType enums, so one call can either
        /// allow or deny the given rights.
        /// </summary>
        void SetSecurity(string userName, string fileName, System.Security.AccessControl.FileSystemRights rights, System.Security.AccessControl.AccessControlType controlType);
    }
}
