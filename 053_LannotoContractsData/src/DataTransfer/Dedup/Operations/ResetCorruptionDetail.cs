/*
 * Describes why a backup has to be reset, with the realm and entity involved, and offers one
 * factory per reason. CustomerId, ClusterId and VmId are serialized alongside Entity and read and
 * write through it when it is a VirtualMachineIdentifier. A VirtualMachineIdentifier is created
 * when Entity is null and a non-null id is set.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.Reset;


namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
  [DataContract]
  public class ResetCorruptionDetail
  {
    [DataMember]
    public ResetBackupReason Reason;

    [DataMember]
    public System.Guid RealmId = System.Guid.Empty;

    // Just used for Reason == RealmMissingBySelector
    [DataMember]
    public RealmSelector RealmSelector;

    [DataMember]
    public EntityIdentifier Entity;

    // These three have been kept for backwards compatability.

    [DataMember]
    public string CustomerId
    {
      // Returns null for a physical machine, a null Entity, or any entity that is not a
      // VirtualMachineIdentifier.
      get
      {
        if (this.Entity is PhysicalMachineIdentifier)
        {
          return null;
        }

        return (this.Entity as VirtualMachineIdentifier)?.CustomerId;
      }
      // Null clears the id only on a VirtualMachine entity and never creates one. A non-null value
      // creates a VirtualMachineIdentifier if Entity is null; otherwise it casts, and any other
      // entity class throws InvalidCastException.
      set
      {
        if (value == null)
        {
          if (this.Entity != null
              && this.Entity.EntityType == EntityIdentifier.EntityTypes.VirtualMachine)
          {
            ((VirtualMachineIdentifier)this.Entity).CustomerId = null;
          }
        }
        else
        {
          if (this.Entity == null)
          {
            this.Entity = new VirtualMachineIdentifier();
          }
          ((VirtualMachineIdentifier)this.Entity).CustomerId = value;
        }
      }
    }

    [DataMember]
    public string ClusterId
    {
      // Same read rules as CustomerId, applied to the cluster id.
      get
      {
        if (this.Entity is PhysicalMachineIdentifier)
        {
          return null;
        }

        return (this.Entity as VirtualMachineIdentifier)?.ClusterId;
      }
      // Same write rules as CustomerId: null only clears, and a value may create the entity.
      set
      {
        if (value == null)
        {
          if (this.Entity != null
              && this.Entity.EntityType == EntityIdentifier.EntityTypes.VirtualMachine)
          {
            ((VirtualMachineIdentifier)this.Entity).ClusterId = null;
          }
        }
        else
        {
          if (this.Entity == null)
          {
            this.Entity = new VirtualMachineIdentifier();
          }
          ((VirtualMachineIdentifier)this.Entity).ClusterId = value;
        }
      }
    }

    [DataMember]
    public string VmId
    {
      // Same read rules as CustomerId, applied to the VM id.
      get
      {
        if (this.Entity is PhysicalMachineIdentifier)
        {
          return null;
        }

        return (this.Entity as VirtualMachineIdentifier)?.VmId;
      }
      // Same write rules as CustomerId: null only clears, and a value may create the entity.
      set
      {
        if (value == null)
        {
          if (this.Entity != null
              && this.Entity.EntityType == EntityIdentifier.EntityTypes.VirtualMachine)
          {
            ((VirtualMachineIdentifier)this.Entity).VmId = null;
          }
        }
        else
        {
          if (this.Entity == null)
          {
            this.Entity = new VirtualMachineIdentifier();
          }
          ((VirtualMachineIdentifier)this.Entity).VmId = value;
        }
      }
    }

    public ResetCorruptionDetail()
    {
    }

    /// <summary>
    /// Private, so detail objects with a reason come from the factories below, each setting only
    /// what its reason uses.
    /// </summary>
    private ResetCorruptionDetail(ResetBackupReason reason)
    {
      this.Reason = reason;
    }

    /// <summary>
    /// Shows only the reason; realm and entity are left out.
    /// </summary>
    public override string ToString()
    {
      return this.Reason.ToString();
    }

    public static ResetCorruptionDetail CreateRealmDbMissingDetail()
    {
      return new ResetCorruptionDetail(ResetBackupReason.RealmDbMissing);
    }

    public static ResetCorruptionDetail CreateRealmMissingDetail(Guid realmId)
    {
      return new ResetCorruptionDetail(ResetBackupReason.RealmMissingById)
      {
        RealmId = realmId
      };
    }

    /// <summary>
    /// RealmId stays Guid.Empty here, and the selector is kept by reference, not copied.
    /// </summary>
    public static ResetCorruptionDetail CreateRealmMissingDetail(RealmSelector selector)
    {
      return new ResetCorruptionDetail(ResetBackupReason.RealmMissingBySelector)
      {
        RealmSelector = selector
      };
    }

    public static ResetCorruptionDetail CreateTrackingFileMissingDetail(Guid realmId)
    {
      return new ResetCorruptionDetail(ResetBackupReason.TrackingFileMissing)
      {
        RealmId = realmId
      };
    }

    /// <summary>
    /// The setters run in order after Entity starts as null, so the first non-null id creates a
    /// VirtualMachineIdentifier that the rest fill in; if all three are null, Entity stays null.
    /// </summary>
    public static ResetCorruptionDetail CreateVmFileMissingDetail(Guid realmId, string customerId, string clusterId, string vmId)
    {
      return new ResetCorruptionDetail(ResetBackupReason.VmFileMissing)
      {
        RealmId = realmId,
        CustomerId = customerId,
        ClusterId = clusterId,
        VmId = vmId
      };
    }

    /// <summary>
    /// Shares the VmFileMissing reason but accepts any entity; for a physical machine the three id
    /// properties read null.
    /// </summary>
    public static ResetCorruptionDetail CreateEntityFileMissingDetail(Guid realmId, EntityIdentifier entity)
    {
      return new ResetCorruptionDetail(ResetBackupReason.VmFileMissing)
      {
        RealmId = realmId,
        Entity = entity
      };
    }
  }
}
