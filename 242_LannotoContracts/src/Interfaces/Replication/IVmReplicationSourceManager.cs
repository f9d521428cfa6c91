/*
 * Declares the source side of VM replication. It extends the session, error and disposal contract
 * of IVmReplicationSourceManagerBase with members for adding backup versions, handling recovery,
 * moving mapping files, importing a first-version seed and streaming file data. Per-file data goes
 * through StartFileReplication with the original path, then TransferBlock with each
 * ReplicationBlockDetails, then EndCurrentFileReplication, which returns a statistics summary. The
 * interface fixes no call order, so any ordering rule belongs to implementers.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Data.Replication.Statistics;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using RealmSelector = Lannoto.Store.Contracts.RealmSelector;

namespace Lannoto.Contracts.Interfaces.Replication
{
    public interface IVmReplicationSourceManager : IVmReplicationSourceManagerBase
    {
        void AddVersion(bool applicationConsistent, bool milestone, DateTime backupVersion, IList<SourceDescriptor> backupSourceDescriptors, IList<BackupFile> backupFiles, string guestOsRestoreExtraInfo, HostOperatingSystemType sourceOperatingSystemType, string configurationVersion, string vmConfiguration);

        /// <summary>
        /// Both this and ReplicationRequiresMilestone take a nullable DateTime, so null is a valid
        /// last-successful version to pass.
        /// </summary>
        bool CheckRecoveryRequired(DateTime? lastSuccessfulBackupVersion);

        void CloseWorkerThread();

        ReplicationDataTransmitterStatisticsSummary EndCurrentFileReplication();

        void OpenWorkerThread();

        bool ReplicationRequiresMilestone(DateTime? lastSuccessfulBackupVersion);

        void StartFileReplication(string originalFilePath);

        void TransferBlock(ReplicationBlockDetails blockDetails);

        void UploadMappingFile(string mappingFilePath);

        void DownloadMappingFile(string downloadFilePath, DateTime ExpectedVersion);

        void RecoveryPreHandleCbtLogic(DateTime? LastSuccessfulBackupVersion, bool isMilestone);
        bool IsRecoveryNewFile(string originalFilePath);
        /// <summary>
        /// ChangeRangesSinceLastBackup is passed by ref, so an implementation may assign a
        /// different SortedList to the caller's variable, not only change its contents.
        /// </summary>
        bool RecoveryFileCbt(string originalFilePath, ref System.Collections.Generic.SortedList<long, long> ChangeRangesSinceLastBackup, long fileLength);
        
        void FirstVersionSeedImport(Job job,
            RealmSelector sourceRealmSelector,
            BlockSizeParameters blockSizes,
            string sourceEncryptionKey,
            BaseProgressObject ProgressObject,
            Action<BaseProgressObject> SetProgress);
    }
}
