namespace Lannoto.Providers.Deduplication.Contracts
{
  using System;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using Lannoto.Contracts.Data.Config;
  using Lannoto.Contracts.Data.Controllers;
  using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
  using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
  using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
  using Lannoto.Contracts.Interfaces.Logging;
  using Lannoto.Providers.Deduplication.Providers;

  /// <summary>
  /// Provides the data verification resume funcationality required by the HealthMon engine.
  /// </summary>
  /// <remarks>
  /// This resume provider is responsible for scheduling realms and rdfs for data verification and monitoring progress which allows resume capability. 
  /// </remarks>
  public interface IHealthMonResumeProvider
  {
    /// <summary>
    ///  The final data verification result.
    /// </summary>
    DataVerificationResults FinalVerificationResults { get; }

    /// <summary>
    /// Create the <see cref="FinalVerificationResults"/> for the given storage <paramref name="backupLocation"/>.
    /// </summary>
    /// <param name="backupLocation">The storage location.</param>
    void CreateVerificationResult(BackupLocation backupLocation);

    /// <summary>
    /// For each affected realm, calculate the impacted VMs.
    /// </summary>
    /// <param name="realmVerificationProvider">Verification provider to run inner loop in distinct or single-tenant realms.</param>
    /// <param name="repo">The current and the selected realm.</param>
    /// <remarks>This is needed for distinct realms after the merge pilot.</remarks>
    void FillRealmsAffectedVMs(IDataVerificationProvider realmVerificationProvider, RepositoryProvider repo);

    /// <summary>
    /// Gets the real VM name for the given realm.
    /// </summary>
    /// <param name="repo">The repository.</param>
    /// <param name="vms">The VMs in this realm.</param>
    /// <returns>A list of VM Names.</returns>
    IList<VmSelector> GetRealmVms(RepositoryProvider repo, IEnumerable<VmSelector> vms);

    /// <summary>
    /// Sorts the realms for resume. 
    /// </summary>
    /// <remarks>Realm that need resume are sorted first based on the <paramref name="inputRealms"/> list given order.</remarks>
    /// <param name="inputRealms">List of realms GUIDs</param>
    /// <param name="repo">The repository.</param>
    /// <param name="startingRealmIndex">Out parameter: the index to resume at.</param>
    /// <param name="totalSizeInBytes">Out parameter: total size of the realm.</param>
    /// <returns>A sorted ordered dictionary.</returns>
    OrderedDictionary SortRealmsForResume(List<Guid> inputRealms, RepositoryProvider repo, out int startingRealmIndex, out long totalSizeInBytes);
    
    /// <summary>
    /// A checkpoint to update progress within a realm. 
    /// </summary>
    /// <param name="realmGuid"> The realm GUID.</param>
    /// <param name="repo">The repository.</param>
    /// <param name="saveRawDataFileId">Save Rdf.Id</param>
    /// <param name="saveRawDataFileOffset">Save offset (usually specified at a verification increment)</param>
    /// <param name="checkControllerAbort">Delegate to check controller abort.</param>
    /// <remarks>Performs Loggin, saves state, and progress.</remarks>
    void CheckControllerAbortAndSaveState(Guid realmGuid, RepositoryProvider repo, int saveRawDataFileId, long saveRawDataFileOffset, Action checkControllerAbort);

    /// <summary>
    /// Clears the realm resume file.
    /// </summary>
    /// <param name="repo">The repository.</param>
    /// <param name="realmId">The realm GUID.</param>
    void ClearResumeFileForRealm(RepositoryProvider repo, Guid realmId);

    /// <summary>
    /// Performs the required actions when the engine needs to skip a realm.
    /// </summary>
    /// <param name="realmId">The realm to skip GUID.</param>
    /// <param name="realmTotalRdfsSize">The total size of this realm.</param>
    /// <param name="progressObject">The progress object that represents the current execution and progress.</param>
    void HandleSkipRealm(Guid realmId, long realmTotalRdfsSize, BaseProgressObject progressObject);

    /// <summary>
    /// Performs the required actions when the verification process is aborted during a realm data verification.
    /// </summary>
    /// <param name="repo">The repository.</param>
    /// <param name="realmId">The realm GUID.</param>
    /// <param name="progressObject">The progress object that represents the current execution and progress.</param>
    /// <param name="resumeResult"> Contains state to save <see cref="DataVerificationResume"/></param>
    void HandleAbortDuringRealmDataVerification(RepositoryProvider repo, Guid realmId, BaseProgressObject progressObject, DataVerificationResume resumeResult);
  }
}
