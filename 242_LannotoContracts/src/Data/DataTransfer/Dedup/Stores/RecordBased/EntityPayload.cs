/*
 * Base payload for records keyed by an entity identifier. Subclasses add fields and chain their
 * Equals, GetHashCode, Summary and ToString onto these members. The byte constructor turns a
 * subcategory into an empty identifier to be filled in afterwards. SubCategory goes the other way,
 * reading the identifier's EntityType as a byte.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Stores.RecordBased;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased
{
    public class EntityPayload : Lannoto.Store.Contracts.IPayload
    {
        public EntityIdentifier Entity;

        public EntityPayload(byte sub)
        {
            // Only 0 and 1 are mapped; any other value leaves Entity null.
            switch (sub)
            {
                case 0:
                    Entity = new VirtualMachineIdentifier();
                    break;
                case 1:
                    Entity = new PhysicalMachineIdentifier();
                    break;
            }
        }

        public EntityPayload(EntityIdentifier entityIdentifier)
        {
            Entity = entityIdentifier ?? throw new ArgumentNullException("entityIdentifier cannot be null");
        }

        public virtual byte SubCategory => (byte)Entity.EntityType;

        public virtual string Summary => Entity.ToString();

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;
            var payload = obj as EntityPayload;
            return payload != null && Entity.Equals(payload.Entity);
        }

        public override int GetHashCode()
        {
            return Entity.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("Entity: {0}", Entity);
        }

        /// <summary>
        /// CustomerId, ClusterId and VmId all cast Entity to VirtualMachineIdentifier, so they work
        /// only when the entity is a virtual machine. For any other identifier the cast throws
        /// InvalidCastException.
        /// </summary>
        public string CustomerId
        {
            get { return ((VirtualMachineIdentifier)Entity).CustomerId; }
            set { ((VirtualMachineIdentifier)Entity).CustomerId = value; }
        }

        public string ClusterId
        {
            get { return ((VirtualMachineIdentifier)Entity).ClusterId; }
            set { ((VirtualMachineIdentifier)Entity).ClusterId = value; }
        }

        public string VmId
        {
            get { return ((VirtualMachineIdentifier)Entity).VmId; }
            set { ((VirtualMachineIdentifier)Entity).VmId = value; }
        }
    }
}
