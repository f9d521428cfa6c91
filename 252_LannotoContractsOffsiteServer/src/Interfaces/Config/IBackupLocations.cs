using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Config
{
  /// <summary>
  /// Interface for BackupLocations class.
  /// Used to manage Lannoto backup locations (physical and virtualized).
  /// </summary>
  public interface IBackupLocations
  {
    #region Public methods

    /// <summary>
    /// Filters active offsite locations by type, description, directory and UNC path.
    /// </summary>
    IEnumerable<BackupLocation> GetActiveOffsite(
      LocationType locationType,
      string      description,
      string      directory,
      string      uncPath);


    /// <summary>
    /// Getter.
    /// </summary>
    BackupLocation Get(string backupLocationId);


    /// <summary>
    /// Getter.
    /// </summary>
    IEnumerable<BackupLocation> Get(
      bool activeOnly = false);


    /// <summary>
    /// Creates backup location
    /// </summary>
    /// <param name="backupLocation">backup location object to create</param>
    /// <returns>backup location id</returns>
    string Create(
      BackupLocation backupLocation);


    /// <summary>
    /// Creates all backup location
    /// </summary>
    /// <param name="backupLocations">IEnumerable of backup locations to create</param>
    /// <returns>IEnumerable of backup locations ids</returns>
    IEnumerable<string> Create(
      IEnumerable<BackupLocation> backupLocations);


    /// <summary>
    ///   Note : this wont work for the VirtualizedFolderPools.
    ///   Fails with HResult : Conversion from string "00000000-0000-0000-0000-000000000000" to type 'FixedFolderPool' is not valid.
    ///   You will have to call (BackupLocationPoolManager.Set) if you need to update it
    /// </summary>
    void Update(BackupLocation backupLocation);


    /// <summary>
    /// Currently only supports fixedfolderpools
    /// </summary>
    void Update(IEnumerable<BackupLocation> backupLocations);


    /// <summary>
    /// Deletes backup location with given id.
    /// </summary>
    void Delete(string backupLocationId);


    /// <summary>
    /// Deletes a range of backup locations by id
    /// </summary>
    /// <param name="backupLocationIds"></param>
    void Delete(IEnumerable<string> backupLocationIds);


    #endregion
  }
}
