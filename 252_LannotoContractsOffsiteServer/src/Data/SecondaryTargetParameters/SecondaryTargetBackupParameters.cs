/*
 * Parameters sent with a secondary-target backup operation. They cover location, realm selectors,
 * reset state, the latest backup history and file entry, dedup settings, a seeding threshold and
 * corruption reset details. The KnownType attributes let the data contract serializer handle those
 * concrete types where a member is declared as an interface or base type.
 */
using Lannoto.Common.Backup;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Data.SecondaryTargetParameters
{
  [DataContract]
  [KnownType(typeof(PhysicalMachineFileEntry))]
  [KnownType(typeof(BackupHistory))]
  public class SecondaryTargetBackupParameters : BaseSecondaryTargetParameters
  {
    [DataMember]
    public BackupLocation BackupLocation { get; set; }
    [DataMember]
    public RealmSelector RealmSelector { get; set; }
    [DataMember]
    public RealmSelector PartialTargetRealmSelector { get; set; }

    [DataMember]
    public ResetFlag ResetFlag { get; set; }
    [DataMember]
    public List<ResetFlag> ResetFlags { get; set; }
    /// <summary>
    /// This value is computed and not serialized. A new realm is needed when no backup has been
    /// taken yet, or when permission to reset was granted. Both computed properties read ResetFlag,
    /// so it must be set before they are used.
    /// </summary>
    public bool CreateNewRealm => !ResetFlag.BackupTaken || ResetFlag.ResetPermissionGranted;
    public bool FirstBackup => !ResetFlag.BackupTaken;
    [DataMember]
    public BackupHistory LatestBackupHistory { get; set; }
    [DataMember]
    public string EcHash { get; set; }
    [DataMember]
    public ICustomFileEntry LatestCustomFileEntry { get; set; }

    [DataMember]
    public DedupService DedupServiceDetails { get; set; }
    [DataMember]
    public bool? DedupEnabled { get; set; }

    [DataMember]
    public int SeedingThreshold { get; set; }

    [DataMember]
    public ResetCorruptionDetail ResetCorruptionDetail { get; set; }
  }
}
