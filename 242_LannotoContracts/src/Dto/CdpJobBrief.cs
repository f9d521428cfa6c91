namespace Lannoto.Contracts.Dto
{
  using System.Runtime.Serialization;
  using Lannoto.Vmb.SharedContracts.Data.Cdp;

  /// <summary>
  /// Status of a continuous-protection job for one virtual machine. Sizes are longs so that totals
  /// beyond 2 GB fit.
  /// </summary>
  [DataContract]
  public class CdpJobBrief
  {
    /// <summary>
    /// Gets or sets the id of the cluster to which the <see cref="VirtualMachine"/> belongs.
    /// </summary>
    [DataMember]
    public string ClusterId { get; set; }

    /// <summary>
    /// Gets or sets the id of the host to which the <see cref="VirtualMachine"/> belongs.
    /// </summary>
    [DataMember]
    public string HostId { get; set; }

    /// <summary>
    /// Gets or sets the id of the <see cref="VirtualMachine"/> which is set if the device was added through (0) Vmware, (1) Windows Hyper-V, (2) Standalone Hyper-V.
    /// </summary>
    [DataMember]
    public string VirtualMachineId { get; set; }

    /// <summary>
    /// Gets or sets the local id of the <see cref="VirtualMachine"/>.
    /// </summary>
    [DataMember]
    public string VirtualMachineSystemId { get; set; }

    /// <summary>
    ///   Gets or sets the id of the <see cref="BackupJobLogEntrySummaryBrief" /> of the last backup taken of this disk.
    /// </summary>
    [DataMember]
    public string LastBackupJobId { get; set; }

    /// <summary>
    /// Gets or sets the last backup result.
    /// </summary>
    [DataMember]
    public int LastBackupResult { get; set; }

    /// <summary>
    /// Gets or sets the last backup time.
    /// </summary>
    [DataMember]
    public string LastBackupTime { get; set; }

    /// <summary>
    ///   Gets or sets the total file size for all the backup files in this backup location.
    /// </summary>
    [DataMember]
    public long TotalBackupSize { get; set; }

    /// <summary>
    /// Gets or sets the size of the changed data in the last backup (in bytes) before being deduplicated, compressed or encrypted if applicable.
    /// </summary>
    [DataMember]
    public long LastBackupOriginalTransferSize { get; set; }

    /// <summary>
    /// Gets or sets the size of the changed data in the last backup (in bytes) after being deduplicated, compressed or encrypted if applicable.
    /// </summary>
    [DataMember]
    public long LastBackupProcessedTransferSize { get; set; }

    /// <summary>
    ///   Gets or sets the last backup duration.
    /// </summary>
    [DataMember]
    public long LastBackupDuration { get; set; }

    /// <summary>
    ///   Gets or sets the last backup size of all the used space on the vm (in bytes).
    /// </summary>
    [DataMember]
    public long LastBackupTotalVmSourceSize { get; set; }

    /// <summary>
    ///   Gets or sets the last backup size of all the vhd's (in bytes).
    /// </summary>
    [DataMember]
    public long LastBackupTotalLatestSize { get; set; }

    /// <summary>
    /// Gets or sets the last attempted backup time.
    /// </summary>
    [DataMember]
    public string LastAttemptedBackupTime { get; set; }

    /// <summary>
    ///   Gets or sets the size of the changed data in the last attempted backup (in bytes) before being deduplicated, compressed or encrypted if applicable.
    /// </summary>
    [DataMember]
    public long LastAttemptedBackupOriginalTransferSize { get; set; }

    /// <summary>
    ///   Gets or sets the size of the changed data in the last attempted backup (in bytes) after being deduplicated, compressed or encrypted if applicable.
    /// </summary>
    [DataMember]
    public long LastAttemptedBackupProcessedTransferSize { get; set; }

    /// <summary>
    ///   Gets or sets the duration of the last attempted backup.
    /// </summary>
    [DataMember]
    public string LastAttemptedBackupDuration { get; set; }

    /// <summary>
    ///   Gets or sets the last attempted backup size of all the used space on the vm (in bytes).
    /// </summary>
    [DataMember]
    public long LastAttemptedBackupTotalVmSourceSize { get; set; }

    /// <summary>
    ///   Gets or sets the last attempted backup size of all the vhd's (in bytes).
    /// </summary>
    [DataMember]
    public long LastAttemptedBackupTotalLatestSize { get; set; }

    /// <summary>
    /// The ResultText, ResultClass and TransferSize members below are strings, apparently
    /// preformatted for display. The numeric attempt sizes above are the values to compute with.
    /// </summary>
    [DataMember]
    public bool LastBackupHasWarnings { get; set; }

    [DataMember]
    public string LastAttemptedBackupResultText { get; set; }

    [DataMember]
    public string LastAttemptedBackupResultClass { get; set; }

    [DataMember]
    public string LastAttemptedBackupTransferSize { get; set; }
  }
}
