using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Reset
{
  /// <summary>
  /// Describes one backup reset. There is no parameterless constructor, so code creating it must
  /// supply reason, job, location and VM/cluster ids.
  /// </summary>
  [DataContract]
  public class ResetParameters
  {
    [DataMember]
    public string VirtualMachineSystemId { get; set; }

    [DataMember]
    public string ClusterId { get; set; }

    [DataMember]
    public BackupVersionFormat BackupVersionFormat { get; set; }

    /// <summary>
    /// The scope of the last job for which this reset is performed
    /// </summary>
    [DataMember]
    public ResetScope ResetScope { get; set; }

    [DataMember]
    public ResetBackupReason ResetBackupReason { get; set; }

    /// <summary>
    /// Is the backup for which reset is performed the primary version or the new latest backup (not primary)
    /// </summary>
    [DataMember]
    public bool IsPrimary { get; set; }

    /// <summary>
    /// The job for which this job is being created
    /// </summary>
    [DataMember]
    public Job Job { get; set; }

    [DataMember]
    public Job RetryJob { get; set; }

    [DataMember]
    public BackupLocation ResetLocation { get; set; }

    /// <summary>
    /// Leaves RetryJob null, and BackupVersionFormat, ResetScope and IsPrimary at their defaults;
    /// set them after construction if needed.
    /// </summary>
    public ResetParameters(ResetBackupReason resetBackupReason, Job job, BackupLocation resetLocation, string virtualMachineSystemId, string clusterId)
    {
      ResetBackupReason = resetBackupReason;
      Job = job;
      ResetLocation = resetLocation;
      VirtualMachineSystemId = virtualMachineSystemId;
      ClusterId = clusterId;
    }

    /// <summary>
    /// Same as the other constructor but also records the retry job; arguments are stored as given
    /// with no null checks.
    /// </summary>
    public ResetParameters(ResetBackupReason resetBackupReason, Job job, Job retryjob, BackupLocation resetLocation, string virtualMachineSystemId, string clusterId)
    {
      ResetBackupReason = resetBackupReason;
      Job = job;
      RetryJob = retryjob;
      ResetLocation = resetLocation;
      VirtualMachineSystemId = virtualMachineSystemId;
      ClusterId = clusterId;
    }
  }
}
