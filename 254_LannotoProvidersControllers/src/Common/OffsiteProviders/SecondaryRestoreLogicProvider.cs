/*
 * Restores from a secondary target stored as a realm folder on a backup location. StartRestore
 * runs a fixed sequence: it initialises, registers the location without preparing it, and confirms
 * that the realm folder lies two directory levels below the target location. It then opens the
 * realm through a RepositoryProvider and checks the entity's health at the requested version. It
 * loads the VM config for VMware hosts and prepares backup data. RepoProvider, VmBackupFolder and
 * RealmDataFolder are set in SelectRealm, so GetAllConfigIds and GetEntityConfig are usable only
 * after StartRestore has passed that step.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Controllers;
using Lannoto.Contracts.Data.Common;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Utilities;
using static Lannoto.Contracts.Data.Jobs.OperationParameters;

namespace Lannoto.Providers.Controllers.Common.OffsiteProviders
{
    /// <summary>
    /// Provider to handle secondary target restore-based logic
    /// </summary>
    public class SecondaryRestoreLogicProvider : BaseSecondaryRestoreLogicProvider
    {
        private readonly IBackupLocationPoolManager backupLocationPoolManager;
        private readonly BackupLocation targetBackupLocation;
        private readonly IDriveProvider driveProvider;

        /// <summary>
        /// Required; the constructor throws ArgumentNullException when it is null.
        /// </summary>
        public readonly IDataVerificationProvider VerificationProvider;
        public string RealmDataFolder { get; private set; }
        public RepositoryProvider RepoProvider { get; private set; }
        /// <summary>
        /// Queried again on every read, for the job's entity at the restore version time.
        /// </summary>
        public List<string> GetAllConfigIds => RepoProvider.GetAllConfigIds(job.Entity, OffsiteRestoreParameters.VersionTime);

        public SecondaryRestoreLogicProvider(BackupLocation targetBackupLocation, Job job, IDedupProvider dedupProvider,
            IProfileFolderProvider profileFolderProvider, IBackupPathProviderV7 backupPathProviderV7, IBackupLocationPoolManager backupLocationPoolManager,
            IDriveProvider driveProvider, IEntityHistoryManagerFactory entityHistoryManagerFactory, IDisposableTemporaryFolderProvider temporaryFolderProvider,
            IDataVerificationProvider verificationProvider, ILogProvider logger)
            : base(job, dedupProvider, profileFolderProvider, backupPathProviderV7, entityHistoryManagerFactory, temporaryFolderProvider, logger)
        {
            this.targetBackupLocation = targetBackupLocation;
            this.backupLocationPoolManager = backupLocationPoolManager;
            this.driveProvider = driveProvider;

            if (verificationProvider == null) throw new ArgumentNullException(nameof(verificationProvider));
            VerificationProvider = verificationProvider;
        }

        public override void StartRestore()
        {
            // The order matters: path validation needs the prepared location, and the config and
            // backup-data steps need the RepoProvider set by SelectRealm.
            Initialise();
            PrepareBackupLocation();
            ValidateRestorePath();
            SelectRealm();
            SetVmConfig();
            PrepareBackupData(RepoProvider);
        }

        private void PrepareBackupLocation()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Preparing backup location...");
            // prepareLocation is false, so the location is set up for reading without being
            // prepared as a target.
            backupLocationPoolManager.PrepareBackupLocation(driveProvider, Logger, this.targetBackupLocation, prepareLocation: false);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Location prepared...");
        }

        private void ValidateRestorePath()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Validating restore path");
            // The realm folder path is moved up two directory levels, trailing slashes are
            // removed, and the result is compared to the location without regard to case. For
            // example, "D:\Store\Svc\Realm" passes for location "D:\Store\".
            if (!Paths.BasicPathOps.RemoveSlash(Paths.GetDirectoryName(Paths.GetDirectoryName(OffsiteRestoreParameters.RealmFolderPath)))
                    .Equals(Paths.BasicPathOps.RemoveSlash(targetBackupLocation.ToString()), StringComparison.OrdinalIgnoreCase))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Base folder path do not match");
                // The fixed error code string is the exception message.
                throw new Exception("ALTERR_SECONDARYRESTOREPROVIDER_001");
            }
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Restore path validated");
        }

        private void SelectRealm()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Selecting realm");

            RepoProvider = new RepositoryProvider(DedupConfigProvider, TemporaryFolderProvider.FolderPath, Logger);
            RepoProvider.OpenRealmFolder(OffsiteRestoreParameters.RealmFolderPath);
            // Checks the entity at the requested version before any descriptor or folders are
            // derived.
            RepoProvider.CheckEntityHealthForRestore(job.Entity, OffsiteRestoreParameters.VersionTime);
            RestoreDescriptor = new RestoreDescriptor(OffsiteRestoreParameters.VersionTime, job.Entity, TargetWorkingDirectory, null, Logger);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), RestoreDescriptor);
            // The entity folder and the data folder both come from the realm path provider that
            // OpenRealmFolder selected.
            VmBackupFolder = RepoProvider.SelectedRealmPathProvider.GetEntityFolder(job.Entity);
            RealmDataFolder = RepoProvider.SelectedRealmPathProvider.DataFolder;

            Logger.Trace(this, MethodBase.GetCurrentMethod(), $@"Calculated entity backup folder as: {VmBackupFolder}");
        }

        private void SetVmConfig()
        {
            // Only VMware jobs load a config here; for other host types VmConfig is left as it is.
            if (job.HostType == HostType.VMware)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Retrieving config stream from file");
                // The config path is built from customer, cluster and VM system ids, the "VMW" tag
                // and the restore version time.
                using (var restoreFileStream = new AltFileStream(RepoProvider.SelectedRealmPathProvider.GetVmConfigPath(this.job.CustomerId, this.job.ClusterId,
                           this.job.VirtualMachineSystemId, "VMW", OffsiteRestoreParameters.VersionTime),
                           AltFileStream.OpenMode.Open, null, null))
                {
                    // The buffer is sized to the whole file, so the config is held in memory in
                    // full.
                    byte[] buffer = new byte[restoreFileStream.Length];
                    restoreFileStream.Read(buffer, 0, (int)restoreFileStream.Length);
                    VmConfig = buffer;
                }

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Config stream set");
            }
        }

        /// <summary>
        /// Returns the raw bytes of one entity config, chosen by cfgId at the restore version; the
        /// ids come from GetAllConfigIds.
        /// </summary>
        public byte[] GetEntityConfig(string cfgId)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $@"Retrieving config id {cfgId} stream from file");
            using (var restoreFileStream = new CompatibleFileStream(RepoProvider.SelectedRealmPathProvider.GetEntityConfigPath(job.Entity,
                       cfgId, OffsiteRestoreParameters.VersionTime), CompatibleFileStream.OpenMode.Open, Logger, null))
            {
                byte[] buffer = new byte[restoreFileStream.Length];
                restoreFileStream.Read(buffer, 0, (int)restoreFileStream.Length);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $@"Config stream set");
                return buffer;
            }
        }
    }
}
