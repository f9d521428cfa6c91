/*
 * Provides a do-nothing replication source manager that callers can use where a real one is
 * expected. Each member does no work and returns a fixed answer: no error, no recovery or
 * milestone needed, not a first version, a null statistics summary and a new empty result. Because
 * nothing is stored, the worker-thread, session and file calls can come in any order or be
 * repeated without effect.
 */
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Data.Replication.Statistics;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Store.Contracts;
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using RealmSelector = Lannoto.Store.Contracts.RealmSelector;

namespace Lannoto.Providers.Replication.Providers.Source
{
    public class VmNoReplicationSourceManager : IVmReplicationSourceManager
    {
        /// <summary>
        /// The three error properties always report that no error happened and never give an
        /// exception, so error checks on this manager never fail.
        /// </summary>
        public bool ErrorOccured { get { return false; } }
        public Exception FirstErrorOccured { get { return null; } }
        public bool IsVmAttachedError { get { return false; } }

        public void AddVersion(bool applicationConsistent, bool milestone, DateTime backupVersion, IList<SourceDescriptor> backupSourceDescriptors, IList<BackupFile> backupFiles, string guestOsRestoreExtraInfo, HostOperatingSystemType sourceOperatingSystemType, string configurationVersion, string vmwareVmConfiguration)
        {

        }

        /// <summary>
        /// Returning false means callers never go down the recovery path for this manager, whatever
        /// last backup version they pass.
        /// </summary>
        public bool CheckRecoveryRequired(DateTime? lastSuccessfulBackupVersion)
        {
            return false;
        }

        public void CloseWorkerThread()
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Returns null rather than a statistics summary, so a caller that reads the summary must
        /// handle null.
        /// </summary>
        public ReplicationDataTransmitterStatisticsSummary EndCurrentFileReplication()
        {
            return null;
        }

        public void OpenWorkerThread()
        {
        }

        /// <summary>
        /// Always false, so no replication is ever marked as needing a milestone.
        /// </summary>
        public bool ReplicationRequiresMilestone(DateTime? lastSuccessfulBackupVersion)
        {
            return false;
        }

        public void StartFileReplication(string originalFilePath)
        {
        }

        public void StartSession()
        {
        }

        public void TransferBlock(ReplicationBlockDetails blockDetails)
        {
        }

        public void UploadMappingFile(string mappingFilePath)
        {
        }

        public void DownloadMappingFile(string downloadFilePath, DateTime ExpectedVersion)
        {
        }

        /// <summary>
        /// Ignores the result and error passed in and always returns a new BaseResult, whatever the
        /// closeAos value.
        /// </summary>
        public BaseResult WaitForReplicationSessionToEnd(BaseResult result, ErrorMessage callerError, bool closeAos = true)
        {
            return new BaseResult();
        }


        public void RecoveryPreHandleCbtLogic(DateTime? LastSuccessfulBackupVersion, bool isMilestone)
        {

        }
        public bool IsRecoveryNewFile(string originalFilePath)
        {
            return false;
        }

        /// <summary>
        /// The ref change-range list is left as it was and the method reports false for every file.
        /// </summary>
        public bool RecoveryFileCbt(string originalFilePath, ref SortedList<long, long> ChangeRangesSinceLastBackup, long fileLength)
        {
            return false;
        }

        /// <summary>
        /// Seed import does nothing, and the SetProgress callback is never called, so no progress
        /// is reported.
        /// </summary>
        public void FirstVersionSeedImport(Job job, RealmSelector sourceRealmSelector, BlockSizeParameters blockSizes, string sourceEncryptionKey, BaseProgressObject ProgressObject, Action<BaseProgressObject> SetProgress)
        {
            
        }

        public bool IsFirstVersion()
        {
            return false;
        }
    }
}
