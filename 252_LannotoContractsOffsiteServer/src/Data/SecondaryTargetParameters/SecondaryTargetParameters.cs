/*
 * A serializable family of operation parameters for secondary targets. Each concrete kind (backup,
 * restore, retention, replication import) derives from one abstract base. The base lists every
 * subclass as a known type, so a value declared as the base round-trips through the data contract
 * serializer as its real subclass. Adding a new subclass requires adding a matching KnownType
 * here.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Common.Backup;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using System.Collections.Generic;

namespace Lannoto.Contracts.OffsiteServer.Data.SecondaryTargetParameters
{

  [DataContract]
  [KnownType(typeof(SecondaryTargetBackupParameters))]
  [KnownType(typeof(SecondaryTargetRestoreParameters))]
  [KnownType(typeof(SecondaryTargetRetentionParameters))]
  [KnownType(typeof(SecondaryTargetReplicationImportParameters))]
  public abstract class BaseSecondaryTargetParameters
  {
    /// <summary>
    /// Protected, so only subclasses can create an instance.
    /// </summary>
    protected BaseSecondaryTargetParameters()
    {
    }
  }

  
  /// <summary>
  /// Parameters for importing a replication. They name the source and target backup location users,
  /// a partial-target realm selector, a hash, dedup settings and a key.
  /// </summary>
  [DataContract]
  public class SecondaryTargetReplicationImportParameters : BaseSecondaryTargetParameters
  {
    [DataMember]
    public string OffisteSourceBackupLocationUser { get; set; }
    [DataMember]
    public string ReplicationBackupLocationUser { get; set; }
    [DataMember]
    public RealmSelector PartialTargetRealmSelector { get; set; }

    [DataMember]
    public string EcHash { get; set; }

    [DataMember]
    public DedupService DedupServiceDetails { get; set; }

    [DataMember]
    public bool? DedupEnabled { get; set; }

    [DataMember]
    public string Key { get; set; }
  }

  /// <summary>
  /// Parameters for a restore: the point in time, the new VM name, the target host, a sandbox
  /// switch and the realm folder path.
  /// </summary>
  [DataContract]
  public class SecondaryTargetRestoreParameters : BaseSecondaryTargetParameters
  {
    [DataMember]
    public DateTime RestoreTimestamp { get; set; }
    [DataMember]
    public string RestoredVmName { get; set; }
    [DataMember]
    public string RestoreToHostName { get; set; }
    [DataMember]
    public string RestoreToHostLabel { get; set; }
    [DataMember]
    public bool SandboxRestore { get; set; }
    [DataMember]
    public string RealmFolderPath { get; set; }
  }

  /// <summary>
  /// Parameters for a retention run: per-item cutoff overrides, a dictionary of integer policies
  /// keyed by string, and the retention type.
  /// </summary>
  public class SecondaryTargetRetentionParameters : BaseSecondaryTargetParameters
  {
    [DataMember]
    public RetentionParameters[] CutoffOverrides { get; set; }
    [DataMember]
    public Dictionary<string, int> RetentionPolicies { get; set; }
    [DataMember]
    public RetentionType RetentionType { get; set; }
  }
}
