/*
 * Identifies a virtual machine by customer, cluster and VM id, fixing the entity type to
 * VirtualMachine. Equality, hashing and rendering add the three ids to the base members.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Stores.RecordBased
{
    [DataContract]
    public class VirtualMachineIdentifier : EntityIdentifier

    {
        [DataMember]
        public string CustomerId;
        [DataMember]
        public string ClusterId;
        [DataMember]
        public string VmId;

        public VirtualMachineIdentifier() : base(Store.Contracts.EntityIdentifier.EntityTypes.VirtualMachine)
        {
        }

        public VirtualMachineIdentifier(string customerId, string clusterId, string vmId) : base(Store.Contracts.EntityIdentifier.EntityTypes.VirtualMachine)
        {
            this.CustomerId = customerId;
            this.ClusterId = clusterId;
            this.VmId = vmId;
        }

        #region Eq
        public override bool Equals(object obj)
        {
            if (obj == this)
                return true;
            // Only another VirtualMachineIdentifier can match, with all three ids equal by value;
            // nulls match nulls.
            VirtualMachineIdentifier i = obj as VirtualMachineIdentifier;
            if (i == null)
                return false;
            bool rest =
                object.Equals(CustomerId, i.CustomerId) &&
                object.Equals(ClusterId, i.ClusterId) &&
                object.Equals(VmId, i.VmId);
            return rest;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each step multiplies the running hash by 397 and XORs in the next id, wrapping
                // on overflow; with only VmId set, the hash is VmId's hash, since 0 * 397 ^ h = h.
                var hashCode = (CustomerId?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (ClusterId?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (VmId?.GetHashCode() ?? 0);
                return hashCode;
            }
        }
        #endregion 

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            // Add throws on a Dictionary that already holds any of these keys, so props should
            // come in without them.
            props.Add("CustomerId", CustomerId);
            props.Add("ClusterId", ClusterId);
            props.Add("VmId", VmId);
        }
    }
}
