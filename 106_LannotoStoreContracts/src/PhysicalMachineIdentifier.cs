using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Entity identifier which wraps a physical machine object.
    /// </summary>
    [DataContract]
    public class PhysicalMachineIdentifier : EntityIdentifier
    {
        /// <summary>
        /// The customer who this machine's license is assigned to.
        /// </summary>
        [DataMember]
        public string CustomerId;

        /// <summary>
        /// The machineId, a.k.a. NetworkAgentId.
        /// </summary>
        [DataMember]
        public string MachineId;

        /// <summary>
        /// The entity prefix to use for this entity type.
        /// </summary>
        public new const string EntityPrefix = "pm";

        /// <summary>
        /// Create a new instance of the physical machine identifier.
        /// </summary>
        /// <param name="machineId"></param>
        /// <param name="customerId"></param>
        public PhysicalMachineIdentifier(string machineId, string customerId) : base(EntityTypes.PhysicalMachine)
        {
            MachineId = machineId;
            CustomerId = customerId;
        }

        /// <summary>
        ///     Creates an empty instance.
        /// </summary>
        public PhysicalMachineIdentifier() : base(EntityTypes.PhysicalMachine)
        {
        }

        /// <summary>
        /// Checks if physical machine identifier objects are equal based on CustomerId
        /// and MachineId properties. This can only be used to compare physical machine
        /// identifier objects.
        /// </summary>
        /// <param name="entity">The entity object that is in a state that can be compared
        /// to another physical machine identifier object.</param>
        /// <returns>Returns true if PhysicalMachineIdentifierObjects are equal based on
        /// CustomerId and MachineId.</returns>
        protected override bool MemberwiseEquals(EntityIdentifier entity)
        {
            // Throws InvalidCastException if given another identifier type; the base equality is
            // expected to compare types before this is reached.
            PhysicalMachineIdentifier other = (PhysicalMachineIdentifier)entity;

            return base.MemberwiseEquals(other) &&
                CustomerId == other.CustomerId &&
                MachineId == other.MachineId;
        }

        /// <summary>
        /// Gets the hash code for the physical machine identifier entity using the
        /// CustomerId and MachineId properties as identifier.
        /// </summary>
        /// <returns>Returns a hash code with 0 exclusive as long as CustomerId or
        /// MachineId != NULL.</returns>
        public override int GetHashCode()
        {
            // 397 is an odd prime multiplier that spreads bits across the combined fields.
            int hashCode = CustomerId?.GetHashCode() ?? 0;
            hashCode = (hashCode * 397) ^ (MachineId?.GetHashCode() ?? 0);
            hashCode = (hashCode * 397) ^ base.GetHashCode();

            return hashCode;
        }

        /// <summary>
        /// Sets all the properties for this object. Leave out any properties that aren't relevant.
        /// </summary>
        /// <param name="pairs"></param>
        public override void SetProperties(IDictionary<string, string> pairs)
        {
            base.SetProperties(pairs);

            // Both keys must be present; the dictionary indexer throws KeyNotFoundException
            // otherwise.
            CustomerId = pairs[nameof(CustomerId)];
            MachineId = pairs[nameof(MachineId)];
        }

        /// <summary>
        /// Returns a dictionary of all the properties of this object.
        /// </summary>
        /// <returns></returns>
        public override IDictionary<string, string> GetProperties()
        {
            IDictionary<string, string> pairs = base.GetProperties();

            pairs[nameof(CustomerId)] = CustomerId;
            pairs[nameof(MachineId)] = MachineId;

            return pairs;
        }

        /// <inheritdoc />
        /// <summary>
        /// Returns full information about the physical machine identifier object using all
        /// of its properties.
        /// </summary>
        /// <returns><see cref="T:System.String" /> that represents the current physical
        /// machine identifier object.
        /// </returns>
        /// <filterpriority>
        /// 2
        /// </filterpriority>
        public override string ToString()
        {
            return base.ToString() + $" CustomerId: {CustomerId}, MachineId: {MachineId}";
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // The base constructor does not run during data-contract deserialization, so the
            // entity type is restored here.
            EntityType = EntityTypes.PhysicalMachine;
        }
    }
}
