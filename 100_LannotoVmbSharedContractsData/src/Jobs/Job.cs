/*
 * Defines a serializable job record that carries a host, a target entity, a job type, timing,
 * typed operation parameters, results, a retrospective and files. The constructor fills defaults
 * so that most nested objects start non-null. The virtual-machine accessors read and write through
 * `Entity`, which is the only stored identifier. Two copy methods build new jobs: a retry copy
 * with a new ID, and a replication job derived from a finished backup. A slim projection gives a
 * reduced view.
 */
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using Lannoto.Store.Contracts;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs
{
  /// <summary>
  /// Only `[DataMember]` properties are part of the contract, so `VirtualMachine`, `CustomerId`,
  /// `ClusterId`, `VirtualMachineSystemId` and `OperationTimeUtc` carry no data of their own; their
  /// values travel inside `Entity`.
  /// </summary>
  [DataContract]
  public class Job : IIdentifiable, IComparable<Job>
  {
    /// <summary>
    /// Only `PreloadedConfig` starts null among the object-valued defaults, so readers of it must
    /// check for null. `ID` and the `Entity` accessors are also left null until set.
    /// </summary>
    public Job()
    {
      JobFollowUpBehavior = JobFollowUpBehavior.AlwaysRun;
      JobType = new JobType();
      HostType = HostType.Unknown;
      TriggerType = TriggerType.Unknown;
      this.JobFiles = new List<JobFile>();
      OperationResult = new BaseOperationResult();
      OperationParameters = new BaseOperationParameters();
      OperationRetrospective = new BaseOperationRetrospective();
      PreloadedConfig = null;
      this.Cancelled = false;
      // Each new instance gets its own token, and the copy methods below do not carry it over, so
      // a retry or replication job always has a fresh token.
      StoreAuthToken = Guid.NewGuid().ToString();
      PostponedReason = PostponedReason.None;
    }

    [DataMember]
    public string ID { get; set; }

    [DataMember]
    public string HostId { get; set; }

    [DataMember]
    public HostType HostType { get; set; }

    [DataMember]
    public string HostName { get; set; }

    [DataMember]
    public string HostLabel { get; set; }

    [DataMember]
    public string GroupId { get; set; }

    [DataMember]
    public string VirtualMachineDbId { get; set; }

    [DataMember]
    public string VmName { get; set; }

    [DataMember]
    public JobType JobType { get; set; }

    [DataMember]
    public JobFollowUpBehavior JobFollowUpBehavior { get; set; }

    [DataMember]
    public PostponedReason PostponedReason { get; set; }

    [DataMember]
    public HostOperatingSystemType HostOperatingSystem { get; set; }

    [DataMember]
    public TriggerType TriggerType { get; set; }

    [DataMember]
    public DateTime? ScheduledTime { get; set; }

    [DataMember]
    public DateTime OperationTime { get; set; }

    [DataMember]
    public DateTime EnqueueTime { get; set; }

    [DataMember]
    public BaseOperationParameters OperationParameters { get; set; }

    [DataMember]
    public BaseOperationRetrospective OperationRetrospective { get; set; }

    [DataMember]
    public BaseOperationResult OperationResult { get; set; }

    [DataMember]
    public IEnumerable<JobFile> JobFiles { get; set; }

    [DataMember]
    public BasePreloadedConfig PreloadedConfig { get; set; }

    [DataMember]
    public string StoreAuthToken { get; set; }

    [DataMember]
    public bool Cancelled { get; set; }

    [DataMember]
    public string CustomerUsername { get; set; }

    [DataMember]
    public string CustomerDisplayName { get; set; }

    /// <summary>
    /// Stays at `DateTime.MinValue` unless `SetPriorityTimestamp` is called. The copy methods do
    /// not carry it over.
    /// </summary>
    [DataMember]
    public DateTime PriorityTimestamp { get; set; }

    /// <summary>
    /// The VM-dependent repeated reference to the agent on which this job is set to run. 
    /// Ignored when set manually, and will be overwritten by the BLL at the time of 
    /// queueing to the value present in the VM
    /// </summary>
    [DataMember]
    public int HostMaxConcurrency { get; set; }

    [DataMember]
    public int HostMaxOffsiteConcurrency { get; set; }

    /// <summary>
    /// The backing store for `VirtualMachine` and the three string accessors that follow it.
    /// </summary>
    [DataMember]
    public EntityIdentifier Entity { get; set; }

    /// <summary>
    /// Null when Entity is null or another EntityIdentifier subtype (a physical machine's job).
    /// </summary>
    public VirtualMachineIdentifier VirtualMachine
    {
      get => Entity as VirtualMachineIdentifier;
      // Assigning null clears `Entity` entirely, even when it held a non-VM identifier.
      set => Entity = value;
    }

    public string CustomerId 
    { 
      get => VirtualMachine?.CustomerId; 
      set 
      { 
        // If `Entity` is null or another identifier subtype, it is replaced by an empty
        // `VirtualMachineIdentifier` and the old identifier is lost. For example, setting
        // `CustomerId` on a physical machine's job turns its `Entity` into a VM identifier with
        // only `CustomerId` set.
        if (VirtualMachine is null) 
        { 
          VirtualMachine = new VirtualMachineIdentifier(); 
        }
        VirtualMachine.CustomerId = value; 
      }
    }

    public string ClusterId 
    { 
      get => VirtualMachine?.ClusterId; 
      set 
      { 
        // Same replacement rule as `CustomerId`: a non-VM or missing `Entity` is discarded before
        // `ClusterId` is written.
        if (VirtualMachine is null) 
        { 
          VirtualMachine = new VirtualMachineIdentifier(); 
        }
        VirtualMachine.ClusterId = value; 
      }
    }

    public string VirtualMachineSystemId
    {
      get => VirtualMachine?.MachineId;
      set
      {
        // Same replacement rule; the value is stored as the identifier's `MachineId`.
        if (VirtualMachine is null)
        {
          VirtualMachine = new VirtualMachineIdentifier();
        }
        VirtualMachine.MachineId = value;
      }
    }

    /// <summary>
    /// The ID of the targeted backup agent, set by the BLL per VM overwriting any manual setting
    /// </summary>
    [DataMember]
    public string TargetBackupAgent { get; set; }

    [DataMember]
    public string ReplicationHostId { get; set; }

    /// <summary>
    /// `ToUniversalTime` treats an `Unspecified` kind as local time and returns a `Utc` kind
    /// unchanged, so the result depends on how `OperationTime` was set.
    /// </summary>
    public DateTime OperationTimeUtc { get => OperationTime.ToUniversalTime(); }

    /// <summary>
    /// Orders jobs by ordinal comparison of their IDs; equal IDs give 0. It throws when other is
    /// null.
    /// </summary>
    public int CompareTo(Job other)
    {
      // `CompareOrdinal` sorts a null `ID` before any non-null one, and two null IDs compare
      // equal.
      return string.CompareOrdinal(ID, other.ID);
    }

    public Job CopyBasicJobDetailsAsNewJobIdForRetryPurposes()
    {
      // The new `ID` makes the copy a distinct job. `Entity` is assigned by reference, so both
      // jobs share one identifier object, and setting `CustomerId` or `ClusterId` on either job
      // changes both. Timing, results, retrospective, files, preloaded config, `GroupId`,
      // `ReplicationHostId`, the concurrency limits and `HostOperatingSystem` are not copied and
      // take constructor defaults. `Cancelled` is copied.
      var newJob = new Job()
      {
        ID = Guid.NewGuid().ToString(),
        HostId = HostId,
        HostName = HostName,
        HostLabel = HostLabel,
        Entity = Entity,
        VirtualMachineDbId = VirtualMachineDbId,
        VmName = VmName,
        Cancelled = Cancelled,
        JobType = new JobType
        {
          OperationType = JobType.OperationType,
          SubOperationType = JobType.SubOperationType,
          Remote = JobType.Remote
        },
        JobFollowUpBehavior = JobFollowUpBehavior,
        HostType = HostType,
        TriggerType = TriggerType,
        ScheduledTime = ScheduledTime,
        CustomerDisplayName = CustomerDisplayName,
        CustomerUsername = CustomerUsername,
        PostponedReason = PostponedReason,
        TargetBackupAgent = TargetBackupAgent,
      };

      // Only three parameter subtypes are rebuilt. Any other type, including the default
      // `BaseOperationParameters`, leaves the copy with the fresh base instance from the
      // constructor, so subtype-specific settings are not carried.
      if (OperationParameters != null)
      {
        if (OperationParameters is BackupParameters operationParameters)
        {
          newJob.OperationParameters = new BackupParameters
          {
            BackupLocationOverride = operationParameters.BackupLocationOverride,
            ResetCorruptionDetail = operationParameters.ResetCorruptionDetail,
            CdpBackupTriggerType = operationParameters.CdpBackupTriggerType
          };
        }
        else if (OperationParameters is OffsiteCopyParameters offsiteCopyParameters)
        {
          newJob.OperationParameters = new OffsiteCopyParameters
          {
            OffsiteLocationOverride = offsiteCopyParameters.OffsiteLocationOverride,
            ResetCorruptionDetail = offsiteCopyParameters.ResetCorruptionDetail,
            OffsiteBackupLocationPoolId = offsiteCopyParameters.OffsiteBackupLocationPoolId
          };
        }
        else if (OperationParameters is InstantBootParameters instantBootVmCreationParameters)
        {
          // Every listed field is copied one by one, including `DecryptionKey`, so the retried
          // restore can run with the same inputs.
          newJob.OperationParameters = new InstantBootParameters
          {
            CustomerId = instantBootVmCreationParameters.CustomerId,
            BackupVersionFormat = instantBootVmCreationParameters.BackupVersionFormat,
            ClusterId = instantBootVmCreationParameters.ClusterId,
            SandboxRestore = instantBootVmCreationParameters.SandboxRestore,
            RestoreFromLocation = instantBootVmCreationParameters.RestoreFromLocation,
            NewRestoreVmName = instantBootVmCreationParameters.NewRestoreVmName,
            VersionTime = instantBootVmCreationParameters.VersionTime,
            DecryptionKey = instantBootVmCreationParameters.DecryptionKey,
            RestoreToHost = instantBootVmCreationParameters.RestoreToHost,
            LoadDecryptionKeyFromConfig = instantBootVmCreationParameters.LoadDecryptionKeyFromConfig,
            OldRestoreVmName = instantBootVmCreationParameters.OldRestoreVmName,
            OldVmSystemGuid = instantBootVmCreationParameters.OldVmSystemGuid,
            DisableNicCard = instantBootVmCreationParameters.DisableNicCard,
            DataStoreName = instantBootVmCreationParameters.DataStoreName,
            FreeSpaceOverride = instantBootVmCreationParameters.FreeSpaceOverride,
            ISCSIPort = instantBootVmCreationParameters.ISCSIPort,
            ISCSIiqn = instantBootVmCreationParameters.ISCSIiqn,
            InstantBootSessionId = instantBootVmCreationParameters.InstantBootSessionId,
            InstantBootType = instantBootVmCreationParameters.InstantBootType,
            MainRestorePath = instantBootVmCreationParameters.MainRestorePath,
            Overwrite = instantBootVmCreationParameters.Overwrite,
            RestoreWithChecksumVerifications = instantBootVmCreationParameters.RestoreWithChecksumVerifications,
            VhdRestorePath = instantBootVmCreationParameters.VhdRestorePath,
            SerializedExtraInformation = instantBootVmCreationParameters.SerializedExtraInformation
          };
        }
      }

      return newJob;
    }

    public SlimJob ToSlim()
    {
      // Null `JobType` or `OperationResult` falls back to `Unknown`/`None` values rather than
      // failing. `TargetBackupAgent` is reported as `RunningOnBackupAgentId`.
      return new SlimJob
      {
        ID = ID,
        HostId = HostId,
        HostLabel = HostLabel,
        HostName = HostName,
        HostType = HostType,
        JobOperationType = JobType?.OperationType ?? JobOperationType.Unknown,
        JobSubOperationType = JobType?.SubOperationType ?? JobSubOperationType.None,
        OperationResult = OperationResult?.JobResult ?? BaseResult.Unknown,
        VirtualMachineDbId = VirtualMachineDbId,
        VmName = VmName,
        Cancelled = Cancelled,
        CustomerDisplayName = CustomerDisplayName,
        TriggerType = TriggerType,
        RunningOnBackupAgentId = TargetBackupAgent,
        EnqueueTime = EnqueueTime,
        Entity = Entity,
      };
    }

    public Job ToReplicationJob()
    {
      // Starts from the retry copy, so the replication job gets a new ID and token and shares
      // `Entity` with this job.
      var replication = CopyBasicJobDetailsAsNewJobIdForRetryPurposes();
      // Only `OperationType` is set, so the sub-operation and `Remote` keep the `JobType`
      // defaults.
      replication.JobType = new JobType
      {
        OperationType = JobOperationType.Replication
      };
      BackupOperationResult backupResult = OperationResult as BackupOperationResult;
      if (backupResult == null)
      {
        // The copy built above is discarded when this throws; only jobs whose result is a
        // `BackupOperationResult` can be turned into replication jobs.
        throw new NotSupportedException("ToReplicationJob only supported for BackupOperations");
      }
      BackupRetrospective itemToClone = OperationRetrospective as BackupRetrospective;
      if (itemToClone == null)
      {
        // A retrospective that is not a `BackupRetrospective` is shared by reference with this job
        // rather than cloned.
        replication.OperationRetrospective = OperationRetrospective;
      }
      else
      {
        replication.OperationRetrospective = itemToClone.Clone();
      }

      // The clone keeps the backup's result details, but its overall outcome is replaced by the
      // replication outcome.
      replication.OperationResult = backupResult.Clone();
      replication.OperationResult.JobResult = backupResult.ReplicationResult;
      // Overwrites any cloned warning flag: an `Aborted` replication gives `JobResult` `Aborted`
      // with `HasWarnings` true, and any other replication result gives `HasWarnings` false.
      replication.OperationResult.HasWarnings = backupResult.ReplicationResult == BaseResult.Aborted;

      return replication;
    }

    public void SetPriorityTimestamp()
    {
      // Uses UTC, so timestamps set on hosts in different time zones still order correctly against
      // each other.
      PriorityTimestamp = DateTime.UtcNow;
    }
  }
}
