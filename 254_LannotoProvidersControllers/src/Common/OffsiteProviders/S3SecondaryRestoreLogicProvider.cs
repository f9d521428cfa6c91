/*
 * Runs an offsite restore whose backup data lives in S3. The constructor makes an "S3" subfolder
 * of the temporary folder and uses it as VmBackupFolder. StartRestore runs in a fixed order:
 * Initialise, a connection test, download of the backup data database file into that folder, the
 * VMware config fetch, and then the base PrepareBackupData over the downloaded file with no
 * repository provider. Failures surface as exceptions carrying error codes.
 */
using System;
using System.IO;
using System.Reflection;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Deduplication.Stores.RecordBased;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Deduplication.S3;
using Lannoto.Base.IO;

namespace Lannoto.Providers.Controllers.Common.OffsiteProviders
{
  public class S3SecondaryRestoreLogicProvider : BaseSecondaryRestoreLogicProvider
  {
    private const string TypeName = "S3SecondaryRestoreLogicProvider";

    private readonly S3Api s3Api;

    private readonly string s3TempFolder;

    private readonly VirtualMachineIdentifier vmIdentifier;

    private readonly IConfigurationProvider configProvider;

    public S3SecondaryRestoreLogicProvider(Job job, IDedupProvider dedupProvider, IProfileFolderProvider profileFolderProvider, IBackupPathProviderV7 backupPathProviderV7, IEntityHistoryManagerFactory entityHistoryManagerFactory, IDisposableTemporaryFolderProvider temporaryFolderProvider, ILogProvider logger, S3Api s3Api, Action<Exception> abort, IConfigurationProvider configurationProvider)
      : base(job, dedupProvider, profileFolderProvider, backupPathProviderV7, entityHistoryManagerFactory, temporaryFolderProvider, logger)
    {
      logger.Trace(this, MethodBase.GetCurrentMethod(), "Constructing S3SecondaryRestoreLogicProvider");
      // Built from the job's customer, cluster and VM system ids; it keys the backup data record
      // in DownloadBackupData.
      this.vmIdentifier = new VirtualMachineIdentifier(job.CustomerId, job.ClusterId, job.VirtualMachineSystemId);
      this.s3Api = s3Api;
      this.configProvider = configurationProvider;
      this.s3TempFolder = Paths.Combine(temporaryFolderProvider.FolderPath, "S3");
      // The folder must exist before DownloadBackupData creates its file inside it.
      FolderOp.Create(this.s3TempFolder);
      this.VmBackupFolder = this.s3TempFolder;
    }

    /// <summary>Start the restore operation.</summary>
    public override void StartRestore()
    {
      // Initialise must come first because SetVmConfig reads OffsiteRestoreParameters.VersionTime,
      // which Initialise sets.
      this.Initialise();
      this.CheckBackupLocationIsAvailable();
      // The download must precede PrepareBackupData, which reads the downloaded database file from
      // VmBackupFolder.
      this.DownloadBackupData();
      this.SetVmConfig();
      this.PrepareBackupData((Lannoto.Providers.Deduplication.Providers.RepositoryProvider) null);
    }

    /// <summary>Set the VM config stream.</summary>
    private void SetVmConfig()
    {
      // For any non-VMware host the config is not fetched and VmConfig keeps whatever value it
      // already had.
      if (this.job.HostType != HostType.VMware)
        return;
      this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Retrieving config stream from file");
      // Keyed by the same job ids plus the requested version time, so the fetched config matches
      // the version being restored.
      CfgIdPayload payload = new CfgIdPayload(this.job.CustomerId, this.job.ClusterId, this.job.VirtualMachineSystemId, "VMW", this.OffsiteRestoreParameters.VersionTime);
      Record param = new Record(Categories.BackupConfig, (IPayload) payload);
      using (MemoryStream output = new MemoryStream())
      {
        this.s3Api.LockAndFetchCompressedFile(param, (Stream) output, this.configProvider.DedupFileLockShortTimeout);
        output.Position = 0L;
        // ToArray copies the whole stream contents regardless of Position.
        this.VmConfig = output.ToArray();
      }
      this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Config stream set");
    }

    /// <summary>Download the backup data from S3.</summary>
    private void DownloadBackupData()
    {
      this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Download Backup data");
      Record param = new Record(Categories.BackupData, (IPayload) new EntityPayload((EntityIdentifier) this.vmIdentifier));
      // Tracking is checked before any local file is created, so a missing record throws
      // ALTERR_S3RESTORELOGIC_001 without leaving an empty file behind.
      if (this.s3Api.IsTracked(param, this.configProvider.DedupFileLockShortTimeout))
      {
        // FileMode.CreateNew throws if the file already exists, so a second download into the same
        // folder fails; FileShare.None keeps other handles out while it is written.
        using (CompatibleFileStream entityStream = new CompatibleFileStream(Paths.Combine(this.VmBackupFolder, this.backupPathProviderV7.BackupDataDbFileName), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, this.Logger))
          this.s3Api.LockAndFetchFile(param, (Stream) entityStream, this.configProvider.DedupFileLockShortTimeout);
      }
      else
      {
        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "S3 BackupData not found. Unable to restore");
        throw new Exception("ALTERR_S3RESTORELOGIC_001");
      }
    }

    /// <summary>
    /// Adds nothing to the base behaviour; the unlock still depends on PrepareBackupData having
    /// completed.
    /// </summary>
    public override void EndRestore() => base.EndRestore();

    private void CheckBackupLocationIsAvailable()
    {
      MethodBase currentMethod = MethodBase.GetCurrentMethod();
      try
      {
        this.Logger.Trace(this, currentMethod, "Starting S3 Backup Location Test");
        // Any exception from the test is wrapped in ALTERR_S3RESTORELOGIC_002 with the original as
        // its inner exception, and no download is attempted.
        this.s3Api.TestConnection();
      }
      catch (Exception ex)
      {
        this.Logger.Trace(this, currentMethod, "S3 connection test failed: ", ex);
        throw new Exception("ALTERR_S3RESTORELOGIC_002", ex);
      }
      this.Logger.Trace(this, currentMethod, "S3 Backup Location Test Success");
    }
  }
}
