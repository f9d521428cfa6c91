/*
 * Describes one entity touched by an operation, with its UTC version timestamps and optional VM
 * and host names. ClusterId and VmId store nothing themselves: they read from and write into
 * Entity. Setting either to a non-null value while Entity is null creates a
 * VirtualMachineIdentifier. For JSON, Entity is skipped and carried as the encoded string in
 * EncodedEntity.
 */
using Lannoto.Common.Core;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores {

  [DataContract]
  public class AffectedEntity {

    [DataMember]
    public string ClusterId {
      // Returns null unless Entity is a VirtualMachineIdentifier.
      get {
        if (this.Entity is PhysicalMachineIdentifier) {
          return null;
        } else if (this.Entity is VirtualMachineIdentifier vm) {
          return vm.ClusterId;
        } else {
          return null;
        }
      }
      set {
        // A null value clears the field only on a VM entity and is ignored otherwise. A non-null
        // value on a PM entity fails with InvalidCastException at the cast.
        if (value == null) {
          if (this.Entity != null && this.Entity.EntityType == EntityIdentifier.EntityTypes.VirtualMachine) {
            ((VirtualMachineIdentifier)this.Entity).ClusterId = null;
          }
        } else {
          if (this.Entity == null) {
            this.Entity = new VirtualMachineIdentifier();
          }
          ((VirtualMachineIdentifier)this.Entity).ClusterId = value;
        }
      }
    }

    private List<DateTime> versions;
    [DataMember]
    public List<DateTime> Versions {
      get { return versions; }
      set {
        // Every element must have Kind Utc, or the whole list is rejected and the old one kept; an
        // empty list passes.
        if (value.TrueForAll((version) => { return version.Kind == DateTimeKind.Utc; })) {
          versions = value;
        } else {
          throw new ArgumentException(nameof(value));
        }
      }
    }

    [DataMember]
    public string VmName { get; set; }
    [DataMember]
    public string VmId {
      get {
        if (this.Entity is PhysicalMachineIdentifier) {
          return null;
        } else if (this.Entity is VirtualMachineIdentifier vm) {
          return vm.VmId;
        } else {
          return null;
        }
      }
      set {
        if (value == null) {
          if (Entity != null && Entity.EntityType == EntityIdentifier.EntityTypes.VirtualMachine) {
            ((VirtualMachineIdentifier)this.Entity).VmId = null;
          }
        } else {
          if (this.Entity == null) {
            this.Entity = new VirtualMachineIdentifier();
          }
          ((VirtualMachineIdentifier)this.Entity).VmId = value;
        }
      }
    }

    [DataMember]
    public string HostName { get; set; }
    [DataMember]
    public string HostId { get; set; }

    [DataMember]
    [JsonIgnore]
    public EntityIdentifier Entity { get; set; }
    /// <summary>
    /// Json.NET reads and writes only this encoded form of Entity. DataContract serialization uses
    /// Entity and ignores this property, which has no DataMember.
    /// </summary>
    [JsonProperty]
    public string EncodedEntity {
      get {
        if (Entity != null) {
          return PropertyEncoder.Encode(Entity);
        } else {
          return null;
        }
      }
      set {
        Entity = EntityIdentifier.DecodeFromProperties<EntityIdentifier>(value);
      }
    }

    public AffectedEntity() { }

    /// <summary>
    /// MinValue is tagged Utc so that the Versions setter accepts the default single version.
    /// </summary>
    public AffectedEntity(EntityIdentifier entity)
      : this(entity, DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)) { }

    public AffectedEntity(EntityIdentifier entity, params DateTime[] versions) {
      Entity = entity;
      Versions = new List<DateTime>(versions);
    }

  }

}
