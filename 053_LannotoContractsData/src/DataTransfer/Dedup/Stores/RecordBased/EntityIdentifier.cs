/*
 * These types are identity keys for the entities that records link to. The abstract base holds an
 * EntityTypes tag, and each subclass constructor fixes that tag. The physical- and virtual-machine
 * subclasses compare and hash by value over their string fields. RenderTo fills a property
 * dictionary in layers: the base adds EntityType, then each override adds its own fields. The
 * KnownType attributes let the data contract serializer accept either subclass where an
 * EntityIdentifier is declared.
 */
using Lannoto.Common.Tracing.Formatters;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased
{
    [DataContract]
    [KnownType(typeof(VirtualMachineIdentifier))]
    [KnownType(typeof(PhysicalMachineIdentifier))] // Don't forget to add new entities!
    /// <summary>
    /// Base class for all (unique) entities documents are linked to.
    /// </summary>
    /// <remarks>
    /// When adding new entity types, don't forget to update <see cref="RecordMetadataStore"/>
    /// </remarks>
    public abstract class EntityIdentifier : IRenderableAsProperties
    {
        /// <summary>
        /// The tag is getter-only and set only by the constructor. It is excluded from the
        /// serialized data.
        /// </summary>
        [IgnoreDataMember]
        public EntityTypes EntityType { get; }

        /// <summary>
        /// Values are implicit byte members: VirtualMachine is 0 and PhysicalMachine is 1.
        /// </summary>
        public enum EntityTypes : byte
        {
            VirtualMachine,
            PhysicalMachine
        }

        protected EntityIdentifier(EntityTypes entityType)
        {
            this.EntityType = entityType;
        }

        /// <summary>
        /// IDictionary.Add throws if a key is already present. Pass a dictionary that does not yet
        /// hold these names, and call RenderTo at most once per dictionary.
        /// </summary>
        public virtual void RenderTo(IDictionary<string, object> props)
        {
            props.Add(nameof(EntityType), EntityType);
        }
    }

    public class PhysicalMachineIdentifier : EntityIdentifier
    {
        /// <summary>
        /// These are public fields, not properties. Together they are the whole identity used by
        /// Equals and GetHashCode.
        /// </summary>
        public string CustomerId; // if we split pms and vms to different places, this should be removed
        public string PmId;

        public PhysicalMachineIdentifier() : base(EntityTypes.PhysicalMachine)
        {
        }

        public PhysicalMachineIdentifier(string customerId, string pmId) : base(EntityTypes.PhysicalMachine)
        {
            this.CustomerId = customerId;
            this.PmId = pmId;
        }

        #region Object Overrides

        /// <summary>
        /// The static object.Equals calls treat two null fields as equal. Two identifiers with the
        /// same CustomerId and a null PmId therefore compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this))
            {
                return true;
            }
            if (!(obj is PhysicalMachineIdentifier other))
            {
                return false;
            }
            return
                Equals(this.CustomerId, other.CustomerId) &&
                Equals(this.PmId, other.PmId);
        }

        public override int GetHashCode()
        {
            // A null field contributes 0. Multiplication binds tighter than XOR, so this is
            // (CustomerId hash * 397) ^ PmId hash, which keeps the two fields from cancelling when
            // swapped.
            return (CustomerId?.GetHashCode() ?? 0) * 397 ^
                (PmId?.GetHashCode() ?? 0);
        }
        #endregion
        #region IRenderableAsProperties Members

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props.Add(nameof(CustomerId), CustomerId);
            props.Add(nameof(PmId), PmId);
        }
        #endregion
    }

    public class VirtualMachineIdentifier : EntityIdentifier
    {
        public string CustomerId;
        public string ClusterId;
        public string VmId;

        /// <summary>
        /// This constructor is internal, so code outside this assembly must supply all three
        /// identifiers.
        /// </summary>
        internal VirtualMachineIdentifier() : base(EntityTypes.VirtualMachine)
        {
        }

        public VirtualMachineIdentifier(string customerId, string clusterId, string vmId) : base(EntityTypes.VirtualMachine)
        {
            this.CustomerId = customerId;
            this.ClusterId = clusterId;
            this.VmId = vmId;
        }

        #region Object Overrides

        /// <summary>
        /// This matches the physical-machine version with one extra field. ClusterId takes part in
        /// identity, so the same VmId under two clusters gives two different identifiers.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this))
            {
                return true;
            }
            if (!(obj is VirtualMachineIdentifier other))
            {
                return false;
            }
            return
                Equals(this.CustomerId, other.CustomerId) &&
                Equals(this.ClusterId, other.ClusterId) &&
                Equals(this.VmId, other.VmId);
        }

        public override int GetHashCode()
        {
            // The three-field hash chains the same step: ((CustomerId*397) ^ ClusterId)*397 ^
            // VmId. Nulls count as 0.
            return ((CustomerId?.GetHashCode() ?? 0) * 397 ^
                (ClusterId?.GetHashCode() ?? 0)) * 397 ^
                (VmId?.GetHashCode() ?? 0);
        }
        #endregion

        #region IRenderableAsProperties Members

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props.Add(nameof(CustomerId), CustomerId);
            props.Add(nameof(ClusterId), ClusterId);
            props.Add(nameof(VmId), VmId);
        }
        #endregion
    }
}
