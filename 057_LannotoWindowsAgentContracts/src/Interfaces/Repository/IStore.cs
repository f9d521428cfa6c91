/*
 * Declares the contract through which the Windows agent drives a backup location: initialising it,
 * writing and looking up blocks, uploading and downloading per-disk metadata, catalogue, result
 * and skipped-files files, choosing realms, managing SAS tokens, and an AOS path for offsite copy
 * and restore. Callers get results back through return values, out parameters and defaulted
 * arguments. Three properties with public setters hold the metadata, mapping and backup-result
 * operation objects, so they can be replaced after construction. Many members take a
 * CancellationToken, and the offsite members report progress through IProgress.
 */
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Operation.Backup.Contracts;
using Lannoto.Store.Operation.Contracts.Restore;
using Lannoto.Store.Operation.Essential.Contracts.Progress;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Data.Repository;
using Lannoto.WindowsAgent.Providers.Common.Contracts;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Interfaces;
using Lannoto.WindowsAgent.Providers.SblStore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Lannoto.WindowsAgent.Contracts.Interfaces.Repository
{
    public interface IStore
    {
        /// <summary>
        /// Read-only, so callers can inspect the location details but cannot swap them through this
        /// interface.
        /// </summary>
        ILocationDetails RepositoryDetails { get; }
        /// <summary>
        /// Overload for callers that only pass an optional entity; the next overload adds the
        /// first-backup flag and an isPrimaryLocation flag that defaults to true.
        /// </summary>
        void Init(EntityIdentifier entity = null);
        void Init(bool isFirstBackup, bool isPrimaryLocation = true, EntityIdentifier entity = null);
        void RemoveTempFiles();
        string GetCustomFileInfoPath();
        string GetCatalogueFilePath(string diskIdentifier, System.DateTime versionTimeStamp);
        /// <summary>
        /// Unlike the catalogue path above, the metadata path is also keyed by realm, so the same
        /// disk and timestamp can map to different paths in different realms.
        /// </summary>
        string GetMetadataFilePath(Guid realmId, string diskIdentifier, DateTime versionTimeStamp);
        void UploadFile(string filePath, string fileId, EncryptionKey encryptionKey);
        void UploadFileCatalogue(string diskIdentifier, EncryptionKey encryptionKey);
        void StartBackupSession(Guid jobId, Guid realmId, System.DateTime currentVersionTimestamp, CancellationToken cancellationToken);
        /// <summary>
        /// Disks are keyed by int; previousVersionTimestamp is null when omitted, so an
        /// implementation must handle the case with no earlier version.
        /// </summary>
        void SetupBackupSession(Guid jobId,
                     Dictionary<int, DiskBackupInfo> disksToBackup,
                     bool sfsGranted,
                     CancellationToken cancellationToken,
                     DateTime? previousVersionTimestamp = default(DateTime?));
        void FinishAllFilesBackup();
        /// <summary>
        /// Returns a bool and also hands back versions to delete through an out parameter, so every
        /// normal return must assign versionToDelete; uploadResultFile defaults to true.
        /// </summary>
        bool EndBackupSession(Guid jobId,
                    Guid realmId,
                    int retentionDays,
                    bool isSuccess,
                    EncryptionKey encryptionKey,
                    CancellationToken cancellationToken,
                    out VersionsToDelete versionToDelete,
                    bool uploadResultFile = true);
        void StartDiskBackup(string diskMetadata,
                    string diskIdentifier);
        void EndDiskBackup(Guid realmId,
                    string diskMetadata,
                    string diskIdentifier,
                    EncryptionKey encryptionKey);
        void LookupBlock(BlockInfo blockInfo);
        string GetResultFilePath(Guid realmId);
        void WriteBlock(BlockInfo dataBlock);
        void HandleCheckpoint();
        /// <summary>
        /// Settable, together with MetadataOperations and BackupResultsOperations, so these
        /// collaborators can be replaced after the store is built.
        /// </summary>
        IMappingOperations MappingOperations { get; set; }
        IMetadataOperations MetadataOperations { get; set; }
        /// <summary>
        /// uploadMergedDatabse defaults to false, so the merged database is uploaded only when a
        /// caller asks for it.
        /// </summary>
        SkippedFilesUploadResult UploadSkippedFilesDatabase(Guid realmId, EncryptionKey encryptionKey, CancellationToken cancellationToken, bool uploadMergedDatabse = false);
        string GetSkippedFilesDatabasePath(Guid realmId);
        string GetLatestSkippedFilesDatabasePath(Guid realmId);
        /// <summary>
        /// The result reports whether the download succeeded; cached use defaults to true and
        /// entityIdentifier to null.
        /// </summary>
        bool DownloadSkippedFilesDatabase(string downloadedFilePath, Guid realmId, EncryptionKey encryptionKey, CancellationToken cancellationToken, EntityIdentifier entityIdentifier = null, bool useCahcedFileIfAvailable = true);

        /// <summary>
        /// Overloaded on the realm id's type, taking either a Guid or a string.
        /// </summary>
        List<DateTime> GetAllVersions(Guid realmId);

        List<DateTime> GetAllVersions(string realmId);

        List<AosVersionDetails> GetAllVersionsAos(AosServerDetails aosServerDetails, string entityDetails); 

        /// <summary>
        /// Unlike the two-argument overload, which takes one entityDetails string, this overload
        /// takes the realm, key check value, machine name and UEFI flag as separate arguments.
        /// </summary>
        List<AosVersionDetails> GetAllVersionsAos(AosServerDetails aosServerDetails, Guid realmId, string keyCheckValue, string machineName, bool machineRequiresUefi);
        IBackupResultsOperations BackupResultsOperations { get; set; }
        void StartRestoreSession(Guid jobId, Guid realmId, DateTime restoreVersionTimestamp, CancellationToken cancellationToken);
        void PopulateBlockData(BlockInfo blockInfo);
        void EndRestoreSession(bool isSuccess);
        /// <summary>
        /// Hands back two out values, whether a previous file was available and a corruption
        /// exception, while InitResultFile below omits the exception.
        /// </summary>
        IBackupResultsOperations InitBackupResultFile(Guid realmId,
                    out bool previousFileAvailable,
                    out Exception fileCorruptedException,
                    CancellationToken cancellationToken,
                    EntityIdentifier entityIdentifier = null);
        IBackupResultsOperations InitResultFile(Guid realmId, out bool previousFileAvailable, CancellationToken cancellationToken, EntityIdentifier entityIdentifier = null);
        /// <summary>
        /// Both realm lookups return a Guid; canCreateRealm tells them whether a missing realm may
        /// be created.
        /// </summary>
        Guid SelectRealm(RealmSelector realmSelector, bool canCreateRealm);
        Guid FindRealmId(EncryptionKey encryptionKey, bool canCreateRealm);
        /// <summary>
        /// Takes fileId before filePath, while the six-argument overload below takes filePath
        /// first, so positional calls must match the overload they use.
        /// </summary>
        bool DownloadFile(string fileId,
                    string filePath,
                    EncryptionKey encryptionKey);
        bool DownloadMetadataFile(string diskIdentifier,
            string metadataFilePath,
            EncryptionKey encryptionKey,
            CancellationToken cancellationToken);
        bool DownloadFile(string filePath,
                    string fileId,
                    Guid realmId,
                    System.DateTime version,
                    EncryptionKey encryptionKey,
                    CancellationToken cancellationToken);
        /// <summary>
        /// throwIfError defaults to true, so by default errors go up as exceptions, and the bool
        /// result matters only when the caller turns that off; secondaryFile defaults to false.
        /// </summary>
        bool DownloadMetadataFile(string diskIdentifier,
            Guid realmId,
            System.DateTime version,
            string metadataFilePath,
            EncryptionKey encryptionKey,
            CancellationToken cancellationToken,
            bool throwIfError = true,
            bool secondaryFile = false);
        bool DownloadFileCatalogue(string diskIdentifier,
            string catalogueFilePath,
            EncryptionKey encryptionKey);
        /// <summary>
        /// The version-specific overload names its target databaseFilePath, while the
        /// three-argument overload calls it catalogueFilePath.
        /// </summary>
        bool DownloadFileCatalogue(string diskIdentifier,
            Guid realmId,
            System.DateTime version,
            string databaseFilePath,
            EncryptionKey encryptionKey,
            CancellationToken cancellationToken);
        /// <summary>
        /// Returns a string and, like InitBackupResultFile, reports through out parameters whether
        /// a previous file existed and any corruption exception.
        /// </summary>
        string InitSkippedFilesDatabase(Guid realmId,
                    out bool previousFileAvailable,
                    out Exception fileCorruptedException,
                    EncryptionKey encryptionKey,
                    CancellationToken cancellationToken,
                    EntityIdentifier entityIdentifier = null);
        Dictionary<string, string> ListBackupLocations();
        void UploadCustomerFile(string customerId, string filePath, CancellationToken cancellationToken);
        void FetchCustomerFile(string customerId, string filePath, CancellationToken cancellationToken);
        List<OriginFileKey> ListCustomerFiles(string customerId);        
        void DeleteAllCustomerFiles(string customerId);
        (RealmResource realmResource, string signature) GenerateEntitySasTokens(Guid realmId, EntityIdentifier entity, string accessPolicyName, TimeSpan sasTokenTime, bool allowEntityCreation);
        /// <summary>
        /// Returns one signature string per realm resource, where the tuple-returning
        /// GenerateEntitySasTokens above returns a single resource and signature.
        /// </summary>
        IDictionary<RealmResource, string> GenerateSasTokens(Guid realmId, EntityIdentifier entity, string accessPolicyName, TimeSpan sasTokenTime, bool allowEntityCreation);
        bool ExtendSasTokens(Guid realmId, EntityIdentifier entity, string accessPolicyName, TimeSpan sasTokenTime);
        bool DeleteSasTokens(Guid realmId, EntityIdentifier entity, string accessPolicyName);
        bool DeleteEntitySasTokens(Guid realmId, EntityIdentifier entity, string accessPolicyName);
        void TestConnection();
        void DeleteRealm(Guid realmId);
        Dictionary<DiskResult, List<SavedVolumeDetails>> GetVolumesAvailableForRestore(Guid realmId, DateTime backupTimestamp, EncryptionKey encryptionKey);
        List<StoreRealmDetails> GetServersAvailableForRestore();
        BackupLocation GetBackupLocation();
        void EnableSuperParanoidCheck();
        /// <summary>
        /// Hands back a list of versions to delete through an out parameter.
        /// </summary>
        void PerformStaleInlineRetention(Guid jobId, int retentionDays, CancellationToken cancellationToken, out List<VersionsToDelete> listVersionsToDelete);
        bool VerifyEncryptionKey(Guid realmId, EncryptionKey encryptionKey);
        long GetBackupLocationSize();
        void Repair(Guid jobId, ResetCorruptionDetail resetDetail, CancellationToken cancellationToken);
        void DeleteEntity(Guid jobId,
            EntityIdentifier entity,
            Guid realmId,
            CancellationToken cancellationToken);
        /// <summary>
        /// Returns a BackupOperationResult and takes a progress sink, the reset permission and the
        /// corruption detail alongside the cancellation token.
        /// </summary>
        BackupOperationResult TakeOffsiteCopy(Guid jobId,                
                Guid realmId,
                AosServerDetails aosServerDetails,
                bool isPrimaryBackupEncrypted,
                EncryptionKey encryptionKey,
                ResultEntry resultEntry,
                bool canCreateRealm,
                bool resetPermissionGranted,
                ResetCorruptionDetail resetCorruptionDetail,
                IProgress<SecondaryBackupProgress> offsiteCopyProgress,
                CancellationToken cancellationToken);
        void SetAosRetentionPolicy(AosServerDetails aosServerDetails,
            Guid realmId,
            int retentionDays);
        List<StoreRealmDetails> GetServersAvailableForRestoreAos(AosServerDetails aosServerDetails);
        /// <summary>
        /// Takes both a target host and a new name for the restored machine, plus a progress sink
        /// for restore progress.
        /// </summary>
        void StartRestoreSessionAos(Guid jobId,
            AosServerDetails aosServerDetails,
            string entityDetails,
            System.DateTime versionTimestamp,
            EncryptionKey encryptionKey,
            string restoreToHost,
            string restoreAsName,
            IProgress<SecondaryRestoreProgress> offsiteRestoreProgress,
            CancellationToken cancellationToken);
        /// <summary>
        /// The caller supplies a factory that maps each SourceFile to a Stream.
        /// </summary>
        RestoreOperationResult StartRestoreAos(Func<SourceFile, Stream> streamFactory);

        List<ErrorInfo> GetOffsiteCopyWarnings();
        List<ErrorInfo> GetOffsiteRestoreWarnings();
        void EndBackupSessionAos();
        void EndRestoreSessionAos(bool isSuccess);
        IEnumerable<string> GetMetadataFileIdsAos();
        bool DownloadMetadataFileAos(string metadataFileId, string metadataFilePath);
        string GetAosInstallationId(AosServerDetails aosServerDetails);
        Stream CreateOnePassStream(SourceFile sourceFile, EncryptionKey encryptionKey);
        /// <summary>
        /// Takes an exception and returns an exception, leaving how it maps one to the other to the
        /// implementation.
        /// </summary>
        Exception GetExceptionChangefRequired(Exception ex);
    }
}
