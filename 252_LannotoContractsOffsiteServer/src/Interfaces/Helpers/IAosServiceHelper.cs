using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using static Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using WelleRix.Contracts.Dto.PublicApi.OffsiteServer;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Helpers
{
  /// <summary>
  /// Interface that helps to return info dto objects to the AOS client
  /// </summary>
  public interface IAosServiceHelper
  {
    #region Public methods

    /// <summary>
    /// Returns the list of drives found on the local AOS server.
    /// </summary>
    List<LocalBackupLocation> GetDriveList();
    

    /// <summary>
    /// Lists the contents of the given path. If no path is provided stands for root.
    /// </summary>
    List<LannotoDirectoryInfo> ListDirectory(string pathLocation);


    /// <summary>
    /// Returns list of user accounts with username and password.
    /// </summary>
    List<AccountBrief> GetUserAccountList();



    /// <summary>
    /// Returns list of CMC-managed user accounts with username and password.
    /// </summary>
    List<AccountBrief> GetUserAccountListManagedByCmc();


    /// <summary>
    /// Returns user account with username and password.
    /// </summary>
    AccountBrief GetAccountById(string userId);


    /// <summary>
    /// Checks the described backup location and returns the result.
    /// </summary>
    VerifyBackupLocationResponseBrief VerifyBackupLocationResponse(BackupLocationBrief backupLocationBrief);

    /// <summary>
    /// Returns unique user account id.
    /// </summary>
    string CreateAccount(AccountBrief account);


    /// <summary>
    /// Creates new folder at given path with given name
    /// </summary>
    CreateNewFolderResult CreateNewFolder(string locationPath, string newFolderName, out string createdFolderName);


    /// <summary>
    /// Returns if account with the given id exists and deleted it if it does exist.
    /// </summary>
    bool DeleteAccountById(string accountId);


    /// <summary>
    /// Verifies if given user account exists and if exists updates them.
    /// </summary>
    bool UpdateAccount(AccountBrief account, bool deleteInActive = false);


    /// <summary>
    /// Verifies if given user account exists and if it exists and changes its password.
    /// </summary>
    bool ChangePassword(AccountBrief account);


    /// <summary>
    /// Returns associated backup location to the given user account.
    /// </summary>
    BackupLocationBrief GetBackupLocationByAccountId(string accountId);


    /// <summary>
    /// Returns whether the password matches the given account.
    /// </summary>
    bool VerifyAccountPassword(string accountId, string password);


    /// <summary>
    /// Turns a local account into a managed one using the given account data.
    /// </summary>
    void ConvertUnmanagedAccountToManaged(
      UnsafeOffsiteServerAccount account);


    bool SetAllAccountsToUnmanaged();

    /// <summary>
    /// The stored config-restored value, passed through as a string.
    /// </summary>
    string GetConfigRestoredValue();


    void SetConfigRestoredValue(string value);


    void CreateAttachConfigPassword(string password);


    /// <summary>
    /// Whether an attach-config password has been created.
    /// </summary>
    bool IsAttachConfigPasswordSet();


    /// <summary>
    /// Reports whether any account uses this location.
    /// </summary>
    bool BackupLocationInUse(BackupLocationBrief backupLocationBrief);

    #endregion
  }
}
