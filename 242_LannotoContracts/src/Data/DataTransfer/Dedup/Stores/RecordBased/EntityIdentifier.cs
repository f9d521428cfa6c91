/*
 * Defines the abstract record-based identifier of a deduplication entity, tagged with an
 * EntityTypes value that each subclass constructor sets and that deserialization re-derives from
 * the runtime type. GetProperties writes the EntityType name, and CreateFromProperties maps that
 * name back to an empty virtual or physical machine identifier. DecodeFromProperties hands that
 * factory to PropertyEncoder. Two implicit operators convert virtual and physical machine
 * identifiers to and from the store contracts' identifier types.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Core;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased {
    /// <summary>
    /// KnownType lets the data contract serializer accept either subclass wherever an
    /// EntityIdentifier is declared.
    /// </summary>
    [DataContract]
    [KnownType(typeof(VirtualMachineIdentifier))]
    [KnownType(typeof(PhysicalMachineIdentifier))]
    public abstract class EntityIdentifier : IPayload, IPropertyProvider, ILoggable {
        /// <summary>
        /// Source and Device take the implicit values 2 and 3, which SubCategory exposes as bytes.
        /// </summary>
        public enum EntityTypes : byte {
            VirtualMachine = 0,
            PhysicalMachine = 1,
            Source,
            Device
        }

        /// <summary>
        /// Not a data member: the subclass constructor fixes it, and deserialization restores it
        /// from the runtime type.
        /// </summary>
        [IgnoreDataMember]
        public EntityTypes EntityType {
            get;
            private set;
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) {
            // This runs before any members are filled. Every type other than
            // PhysicalMachineIdentifier comes back as VirtualMachine.
            EntityType = this is PhysicalMachineIdentifier ? EntityTypes.PhysicalMachine : EntityTypes.VirtualMachine;
        }

        protected EntityIdentifier(EntityTypes entityType) {
            EntityType = entityType;
        }

        public virtual string Summary => EntityType.ToString();

        public virtual byte SubCategory => (byte) EntityType;

        /// <summary>
        /// The base form reads and writes nothing, and it ignores fileFormatVersion.
        /// </summary>
        public virtual void ReadFrom(BinaryReader reader, int fileFormatVersion) { }

        public virtual void WriteTo(BinaryWriter writer) {}

        public override string ToString() {
            return $"EntityType: {EntityType}";
        }

        public abstract string GetFilePath(RealmPathProvider pathProvider, Categories category);

        public abstract void LogTo(StringBuilder builder);

        public virtual void SetProperties(IDictionary<string, string> pairs) {
            // A missing EntityType key throws KeyNotFoundException from the dictionary indexer. A
            // name that is present but different, such as "PhysicalMachine" on a virtual machine
            // identifier, throws InvalidOperationException.
            if (pairs[nameof(EntityType)] != EntityType.ToString()) {
                throw new InvalidOperationException($"EntityIdenfier property does not match the EntityType");
            }
        }

        public virtual IDictionary<string, string> GetProperties() {
            return new Dictionary<string, string>() { [nameof(EntityType)] = EntityType.ToString() };
        }

        public static EntityIdentifier CreateFromProperties(IDictionary<string, string> properties) {
            // This matches the enum name that GetProperties writes, and the new identifier has
            // default fields. "Source", "Device" or any other text throws NotImplementedException.
            switch (properties[nameof(EntityType)]) {
                case nameof(EntityTypes.VirtualMachine):
                    return new VirtualMachineIdentifier();
                case nameof(EntityTypes.PhysicalMachine):
                    return new PhysicalMachineIdentifier();
                default:
                    throw new NotImplementedException("not supported entity type");
            }
        }
        
        public static T DecodeFromProperties<T>(string properties) where T : EntityIdentifier {
            // The cast throws InvalidCastException when the stored type is not a T, for example a
            // physical machine decoded as VirtualMachineIdentifier.
            return PropertyEncoder.Decode<T>(properties, (props) => (T)CreateFromProperties(props));
        }

        public override bool Equals(object obj) {
            if (obj == this) { return true; }
            EntityIdentifier other = obj as EntityIdentifier;
            if (other == null) { return false; }
            // Base equality compares only EntityType, so two identifiers of the same kind are
            // equal at this level. GetHashCode uses the same field to stay consistent with it.
            return this.EntityType.Equals(other.EntityType);
        }

        public override int GetHashCode() {
            return EntityType.GetHashCode();
        }

        /// <summary>
        /// The same VM or PM as the store contracts' identifier (Lannoto.Store.Contracts), whose
        /// MachineId is the VmId or PmId here; other entity types have no record-based form.
        /// </summary>
        public static implicit operator EntityIdentifier(Lannoto.Store.Contracts.EntityIdentifier entity) {
            switch (entity) {
            case null:
                return null;
            case Lannoto.Store.Contracts.VirtualMachineIdentifier vm:
                // The two libraries take constructor arguments in different orders: this one takes
                // customer, cluster, machine, while the store type takes VmId first.
                return new VirtualMachineIdentifier(vm.CustomerId, vm.ClusterId, vm.MachineId);
            case Lannoto.Store.Contracts.PhysicalMachineIdentifier pm:
                return new PhysicalMachineIdentifier(pm.CustomerId, pm.MachineId);
            default:
                // Source, Device and any other store entity have no mapping here.
                throw new NotSupportedException("Entity type: " + entity.EntityType);
            }
        }

        public static implicit operator Lannoto.Store.Contracts.EntityIdentifier(EntityIdentifier entity) {
            switch (entity) {
            case null:
                return null;
            case VirtualMachineIdentifier vm:
                return new Lannoto.Store.Contracts.VirtualMachineIdentifier(vm.VmId, vm.ClusterId, vm.CustomerId);
            case PhysicalMachineIdentifier pm:
                return new Lannoto.Store.Contracts.PhysicalMachineIdentifier(pm.PmId, pm.CustomerId);
            default:
                throw new NotSupportedException("Entity type: " + entity.EntityType);
            }
        }
    }
}
