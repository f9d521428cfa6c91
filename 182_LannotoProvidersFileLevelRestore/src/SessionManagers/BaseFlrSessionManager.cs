/*
 * Provides the shared setup and teardown for file-level restore session managers. The constructor
 * checks its dependencies and makes sure a backup history manager exists. It either takes the one
 * passed in or builds one inside a short-lived realm management session. Subclasses implement the
 * drive-list query that takes an EncryptionKey, and the string overload forwards to it.
 * GetRestoreFileList reads the history through that manager and EndRestoreSession drops it, so
 * after the first EndRestoreSession both methods throw.
 */
using Lannoto.Contracts.Interfaces;
using System;
using System.Threading;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Providers.FileLevelRestore.Interfaces;
using System.Collections.Generic;
using Lannoto.Providers.SblStore;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Utils;
using Lannoto.Common.Tracing;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Common.Castle;
using Lannoto.Common.Encryption;

namespace Lannoto.Providers.FileLevelRestore.SessionManagers
{
    public abstract class BaseFlrSessionManager : IFileLevelRestoreSessionManager
    {
        protected readonly IProviderFactory _providerFactory;
        /// <summary>
        /// The only field that changes after construction: the constructor sets it and
        /// EndRestoreSession clears it, so null marks a session that has ended.
        /// </summary>
        protected IBackupHistoryManager _backupData;
        protected readonly VirtualMachineIdentifier _entityIdentifier;
        protected readonly string _tempWorkingDirectory;
        protected readonly IStoreRestoreSession _storeRestoreSession;

        /// <summary>
        /// Each host kind implements this; the two lists and the flag are outputs, and the string
        /// overload passes null here when it has no key string.
        /// </summary>
        public abstract void GetFileLevelRestoreDriveList(DateTime versionTimeStamp, out List<BackupFile> backupFilesList, out List<BackupFile> activeDrivesList, out bool isHyperV2016, EncryptionKey password);

        public BaseFlrSessionManager(Guid realmId,
                                    Lannoto.Store.Contracts.Locations.BackupLocation backupLocation,
                                    IStoreRestoreSession restoreSession,
                                    IProviderFactory providerFactory,
                                    string tempWorkingDirectory,
                                    VirtualMachineIdentifier entityIdentifier,
                                    IBackupHistoryManager bdata)
        {
            // Required dependencies are checked first, so a missing one fails with
            // ArgumentNullException at construction rather than midway through a restore. realmId,
            // backupLocation and bdata are not checked; the first two are used only when bdata is
            // null.
            _providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));

            _storeRestoreSession = restoreSession ?? throw new ArgumentNullException(nameof(_storeRestoreSession));

            _entityIdentifier = entityIdentifier ?? throw new ArgumentNullException(nameof(_entityIdentifier));

            _tempWorkingDirectory = tempWorkingDirectory ?? throw new ArgumentNullException(nameof(tempWorkingDirectory));

            // The inception object is used only on the branch that has to build the history
            // manager itself.
            var inception = SblStoreHelper.GetInception();

            Tracer.Info("Start restore session");
            //if internal db is not initialised
            if (bdata is null)
            {
                // Describes a realm management session with a fresh operation id and the current
                // UTC time passed through TimeUtils.Truncate; it lives only while the history
                // database is opened below.
                var sessOpDescriptor = new RealmSessionOperationDescriptor(Guid.NewGuid(),
                    null,
                    TimeUtils.Truncate(DateTime.UtcNow),
                    SessionType.RealmManagement,
                    backupLocation,
                    realmId,
                    _entityIdentifier.EntityType,
                    "VMB9",
                    null,
                    true,
                    true,
                    null);

                //we initialize it ourselves
                using (inception.StartRealmManagementSession(sessOpDescriptor, CancellationToken.None))
                using (var queryOperation = inception.CreateStoreQueryOperation())
                {
                    // The manager is built from the query component and placed under the temp
                    // working directory with the V7 path provider's database file name.
                    // GetOrCreateBackupData makes sure the data exists before the using blocks
                    // dispose the query operation and the realm session.
                    _backupData = _providerFactory.GetIBackupHistoryManagerInstanceSbl(queryOperation.Component,
                                                                                    _entityIdentifier,
                                                                                    tempWorkingDirectory,
                                                                                    _providerFactory.BackupPathProviderV7.BackupDataDbFileName,
                                                                                    CancellationToken.None);

                    _backupData.GetOrCreateBackupData(CancellationToken.None);
                }
            }
            else
            {
                // A caller-supplied manager is used as it is, and no realm session is started.
                _backupData = bdata;
            }

            Tracer.Info("Restore session started");
        }

        /// <summary>
        /// An overload for callers that hold the key as a string. A null or empty string means the
        /// backup is unencrypted. Any other string is turned into an AES-256 key with a pepper
        /// and 100000 iterations.
        /// </summary>
        public void GetFileLevelRestoreDriveList(DateTime versionTimeStamp, out List<BackupFile> backupFilesList, out List<BackupFile> activeDrivesList, out bool isHyperV2016, string encryptionKey="")
        {
            GetFileLevelRestoreDriveList(versionTimeStamp,
                                      out backupFilesList,
                                      out activeDrivesList,
                                      out isHyperV2016,
                                      string.IsNullOrEmpty(encryptionKey)
                                      ? null
                                      : EncryptionKey.Create(EncryptionAlgorithm.Aes256, encryptionKey, Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000));
        }

        /// <summary>
        /// Looks up the history entry whose version timestamp matches the requested one and returns
        /// the files recorded for it. The entry itself is handed back through backupEntry.
        /// </summary>
        protected IEnumerable<BackupFile> GetRestoreFileList(DateTime versionTimeStamp, out BackupHistory backupEntry)
        {
            Tracer.Info("Start get restore file list");
            if (_backupData is null)
            {
                Tracer.Info("Must initialise Backup Data first");
                throw new Exception("ALTERR_FLRSESSIONMANAGER_001");
            }

            backupEntry = _backupData.GetHistoryEntry(versionTimeStamp, TimestampType.VersionTimestamp);
            return _backupData.GetRestoreFileList(backupEntry);
        }

        /// <summary>
        /// Only clears the history manager, so any later GetRestoreFileList or EndRestoreSession
        /// call throws the same error code; nothing else is released here.
        /// </summary>
        public void EndRestoreSession()
        {
            Tracer.Info("Ending restore session");

            if (_backupData is null)
            {
                Tracer.Error("Must initialise Backup Data first");
                throw new Exception("ALTERR_FLRSESSIONMANAGER_001");
            }

            _backupData = null;
            Tracer.Info("Ended restore session");
        }
    }
}
