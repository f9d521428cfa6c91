/*
 * Holds the shared state and steps of an offsite restore: a subclass sets VmBackupFolder, then
 * calls Initialise and then PrepareBackupData, and the caller finishes with EndRestore. Initialise
 * creates a "Target" folder under the temporary folder, builds the dedup configuration provider
 * and casts the job's operation parameters to OffsiteRestoreParameters. PrepareBackupData gets a
 * history manager and prepares the backup data from VmBackupFolder into the target directory. It
 * then picks the history entry for the requested version time and builds the restore file list,
 * marking their timestamps as UTC. EndRestore unlocks the history data only if preparation got
 * that far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Common.Backup;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Providers.Controllers.Common.OffsiteProviders
{
  public abstract class BaseSecondaryRestoreLogicProvider
  {
    /// <summary>
    /// Assigned only in PrepareBackupData, so EndRestore must null-check it when a restore fails
    /// earlier.
    /// </summary>
    private IEntityHistoryManager entityHistoryManager;

    protected readonly Job job;

    private readonly IProfileFolderProvider profileFolderProvider;

    protected readonly IBackupPathProviderV7 backupPathProviderV7;

    private readonly IEntityHistoryManagerFactory entityHistoryManagerFactory;

    protected readonly ILogProvider Logger;

    protected readonly IDisposableTemporaryFolderProvider TemporaryFolderProvider;

    private readonly IDedupProvider dedupProvider;

    /// <summary>
    /// Becomes true only after the history manager's PrepareBackupData returns; if that call
    /// throws, EndRestore skips Unlock.
    /// </summary>
    private bool gotBackupData = false;

    /// <summary>
    ///   The offsite restore parameters.
    /// </summary>
    protected OffsiteRestoreParameters OffsiteRestoreParameters;

    /// <summary>
    ///   Gets the folder containing the versions for the item to be restored within the backup location.
    /// </summary>
    public string VmBackupFolder { get; protected set; }

    /// <summary>Gets the path to the working directory for the target of the restore.</summary>
    public string TargetWorkingDirectory { get; private set; }

    /// <summary>Gets the info on files requiring restore.</summary>
    public List<BackupFile> RestoreFileList { get; private set; }

    /// <summary>Gets the history entry that we will restore from.</summary>
    public ICustomFileEntry CustomHistoryEntry { get; private set; }

    /// <summary>Gets the restore descriptor prepared as part of backup data preparation.</summary>
    public RestoreDescriptor RestoreDescriptor { get; protected set; }

    /// <summary>Gets or sets the VM configuration file.</summary>
    public byte[] VmConfig { get; set; }

    /// <summary>Gets the dedup configuration provider.</summary>
    protected IConfigurationProvider DedupConfigProvider { get; private set; }

    protected BaseSecondaryRestoreLogicProvider(Job job, IDedupProvider dedupProvider, IProfileFolderProvider profileFolderProvider, IBackupPathProviderV7 backupPathProviderV7, IEntityHistoryManagerFactory entityHistoryManagerFactory, IDisposableTemporaryFolderProvider temporaryFolderProvider, ILogProvider logger)
    {
      // Falls back to a BlankLogProvider so every later Trace call in this class can run without a
      // null check.
      this.Logger = logger != null ? logger : new BlankLogProvider();
      this.job = job;
      this.dedupProvider = dedupProvider;
      this.profileFolderProvider = profileFolderProvider;
      this.TemporaryFolderProvider = temporaryFolderProvider;
      this.backupPathProviderV7 = backupPathProviderV7;
      this.entityHistoryManagerFactory = entityHistoryManagerFactory;
    }

    /// <summary>Complete the required initialisation tasks.</summary>
    protected void Initialise()
    {
      this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Initialising");
      // For example, a temporary folder "C:\tmp\x" gives a target working directory of
      // "C:\tmp\x\Target".
      this.TargetWorkingDirectory = Paths.Combine(this.TemporaryFolderProvider.FolderPath, "Target");
      if (!FolderOp.Exists(this.TargetWorkingDirectory))
      {
        FolderOp.Create(this.TargetWorkingDirectory);
        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Created target temp folder at " + this.TargetWorkingDirectory);
      }
      this.DedupConfigProvider = this.dedupProvider.CreateConfigurationProvider(this.profileFolderProvider, this.Logger);
      // A direct cast, so a job carrying any other parameter type throws InvalidCastException
      // here; PrepareBackupData reads VersionTime from this field, so Initialise must run first.
      this.OffsiteRestoreParameters = (OffsiteRestoreParameters) this.job.OperationParameters;
      this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Initialise completed");
    }

    protected void PrepareBackupData(RepositoryProvider repoProvider)
    {
      this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Getting backup history manager");
      // repoProvider may be null; the S3 subclass passes null.
      this.entityHistoryManager = this.entityHistoryManagerFactory.GetEntityHistoryManager(this.job, (BackupHistory) null, repoProvider);
      // VmBackupFolder must already hold the backup data, and TargetWorkingDirectory must have
      // been set by Initialise.
      this.entityHistoryManager.PrepareBackupData(this.VmBackupFolder, false, this.TargetWorkingDirectory);
      this.gotBackupData = true;
      this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Got backup data");
      // The entry is looked up by operation timestamp against the requested VersionTime.
      this.CustomHistoryEntry = this.entityHistoryManager.GetHistoryEntry(this.OffsiteRestoreParameters.VersionTime, TimestampType.OperationTimestamp, true);
      this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "History entry retrieved");
      // SpecifyKind only relabels the kind and does not shift the clock value, e.g. 10:00
      // Unspecified becomes 10:00 UTC.
      this.CustomHistoryEntry.VersionTimestamp = DateTime.SpecifyKind(this.CustomHistoryEntry.VersionTimestamp, DateTimeKind.Utc);
      // Only a BackupHistory entry yields a file list; for any other entry type RestoreFileList
      // stays unset.
      if (this.CustomHistoryEntry is BackupHistory customHistoryEntry)
      {
        foreach (BackupFile file in customHistoryEntry.Files)
        {
          if (file.PreviousTimestamp.HasValue)
            file.PreviousTimestamp = new DateTime?(DateTime.SpecifyKind(file.PreviousTimestamp.Value, DateTimeKind.Utc));
        }
        customHistoryEntry.EndTime = DateTime.SpecifyKind(customHistoryEntry.EndTime, DateTimeKind.Utc);
        // Materialised to a list so the UTC fix-up below changes the same objects that callers
        // later read from RestoreFileList.
        this.RestoreFileList = this.entityHistoryManager.GetRestoreFileList(customHistoryEntry).ToList<BackupFile>();
        foreach (BackupFile restoreFile in this.RestoreFileList)
        {
          if (restoreFile.PreviousTimestamp.HasValue)
            restoreFile.PreviousTimestamp = new DateTime?(DateTime.SpecifyKind(restoreFile.PreviousTimestamp.Value, DateTimeKind.Utc));
          restoreFile.VersionTimestamp = DateTime.SpecifyKind(restoreFile.VersionTimestamp, DateTimeKind.Utc);
          restoreFile.OperationTimestamp = DateTime.SpecifyKind(restoreFile.OperationTimestamp, DateTimeKind.Utc);
        }
        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Restore file list retrieved");
      }
      this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Backup data prepared");
    }

    /// <summary>End the restore operation. Call this method at the end of a restore process</summary>
    public virtual void EndRestore()
    {
      this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Finalising Offsite Restore");
      // Both checks are needed: the manager may exist while its data preparation failed.
      if (this.entityHistoryManager != null && this.gotBackupData)
      {
        this.entityHistoryManager.Unlock();
        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Backup data unlocked");
      }
      this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "End Offsite Restore Completed");
    }

    /// <summary>Start the restore operation.</summary>
    public abstract void StartRestore();
  }
}
