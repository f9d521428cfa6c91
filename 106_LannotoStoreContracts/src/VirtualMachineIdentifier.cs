/*
 * Identifies a virtual machine as a backup source by customer, cluster and machine strings, added
 * on top of the base entity identifier. It extends equality, hashing, the property-dictionary
 * round trip and ToString with these three values. Every constructor sets the entity type to
 * VirtualMachine, and it is set again after data-contract deserialization.
 */
using Lannoto.Common.Core;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// This identifier type identifies a virtual machine that is the source of a backup.
    /// </summary>
    [DataContract]
    public class VirtualMachineIdentifier : EntityIdentifier
    {
        /// <summary>
        /// The customer identifier.
        /// </summary>
        [DataMember]
        public string CustomerId;

        /// <summary>
        /// The cluster identifier.
        /// </summary>
        [DataMember]
        public string ClusterId;

        /// <summary>
        /// The machine identifier.
        /// </summary>
        [DataMember]
        public string MachineId;

        public const string EntityPrefix = "vm";

        public VirtualMachineIdentifier(string machineId, string clusterId, string customerId)
            : base(EntityTypes.VirtualMachine)
        {
            MachineId = machineId;
            ClusterId = clusterId;
            CustomerId = customerId;
        }

        /// <summary>
        /// CustomerId is left null by this overload.
        /// </summary>
        public VirtualMachineIdentifier(string machineId, string clusterId)
            : base(EntityTypes.VirtualMachine)
        {
            MachineId = machineId;
            ClusterId = clusterId;
        }

        public VirtualMachineIdentifier()
            : base(EntityTypes.VirtualMachine)
        {
        }

        protected override bool MemberwiseEquals(EntityIdentifier entity)
        {
            // The direct cast throws InvalidCastException if entity is a different identifier
            // class.
            var thatEntity = (VirtualMachineIdentifier)entity;
            return base.MemberwiseEquals(thatEntity)
                && CustomerId == thatEntity.CustomerId
                && ClusterId == thatEntity.ClusterId
                && MachineId == thatEntity.MachineId;
        }

        public override int GetHashCode()
        {
            // Multiplying by 397 between XORs spreads the fields, so swapping the cluster and
            // machine values usually changes the hash; a null field contributes 0.
            return (
                ((CustomerId?.GetHashCode() ?? 0) * 397
                ^ (ClusterId?.GetHashCode() ?? 0)) * 397
                ^ (MachineId?.GetHashCode() ?? 0)) * 397
                ^ base.GetHashCode();
        }

        public override void SetProperties(IDictionary<string, string> pairs)
        {
            base.SetProperties(pairs);
            // The indexer throws KeyNotFoundException if any of the three keys is missing, so
            // pairs must contain all of them, as GetProperties produces.
            CustomerId = pairs[nameof(CustomerId)];
            ClusterId = pairs[nameof(ClusterId)];
            MachineId = pairs[nameof(MachineId)];
        }

        public override IDictionary<string, string> GetProperties()
        {
            IDictionary<string, string> props = base.GetProperties();
            props[nameof(CustomerId)] = CustomerId;
            props[nameof(ClusterId)] = ClusterId;
            props[nameof(MachineId)] = MachineId;
            return props;
        }

        public override string ToString()
        {
            // For example, this appends " CustomerId: c1, ClusterId: k1 MachineId: m1" to the base
            // text.
            return base.ToString() + " CustomerId: " + CustomerId + ", ClusterId: " + ClusterId + " MachineId: " + MachineId;
        }

        /// <summary>
        /// The data-contract serializer does not run constructors, so without this step the type
        /// set by the base constructor call would not be restored after deserialization.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            EntityType = EntityTypes.VirtualMachine;
        }
    }
}
