/*
 * Links user accounts to backup locations: reads an account's location, links, changes or
 * reprioritises locations per account, and deletes links from the account side or the location
 * side.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Config
{
  /// <summary>
  /// Interface for UserAccountLocations class.
  /// Provides methods to find your information.
  /// </summary>
  public interface IUserAccountLocations
  {
    #region Public methods

    BackupLocation GetBackupLocation(string userAccountId);


    /// <summary>
    /// The out parameter hands back the replication backup location alongside the returned one.
    /// </summary>
    BackupLocation GetBackupLocation(string userAccountId, out BackupLocation replicationBackupLocation);


    void LinkBackupLocationToUserAccount(string userAccountId, string backupLocationId);


    void LinkBackupLocationToUserAccount(string userAccountId, string backupLocationId, string replicationBackupLocationId);


    /// <summary>
    /// Defaults differ: this id defaults to an empty string, while the replication id in the next
    /// method defaults to null.
    /// </summary>
    void ChangeBackupLocationFromUserAccount(string userAccountId, string newBackupLocationId = "");


    void ChangeReplicationBackupLocationFromUserAccount(string userAccountId, string newReplicationBackupLocationId = null);


    void ChangeBackupLocationPriority(string userAccountId, string backupLocationId, int priority);


    void DeleteBackupLocationsForUserAccount(string userAccountId);


    void DeleteUserAccountsForBackupLocation(string backupLocationId);

    #endregion
  }
}
