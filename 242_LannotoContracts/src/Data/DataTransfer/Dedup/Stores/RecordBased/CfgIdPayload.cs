/*
 * Record payload that adds a configuration id string to an entity-and-timestamp payload, so two
 * payloads match only when entity, timestamp and CfgId all agree. The byte constructor leaves
 * CfgId unset, to be filled in later. The string overload wraps the customer, cluster and VM ids
 * in a VirtualMachineIdentifier before passing it to the base.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Stores.RecordBased;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased
{
    public class CfgIdPayload : EntityTimestampPayload
    {
        public string CfgId;

        public CfgIdPayload(byte subcategory) : base(subcategory)
        {
        }

        public CfgIdPayload(EntityIdentifier entity, string cfgId, DateTime timestamp) : base(entity, timestamp)
        {
            CfgId = cfgId;
        }

        public CfgIdPayload(string customerId, string clusterId, string vmId, string cfgId, DateTime timestamp) : base(new VirtualMachineIdentifier(customerId, clusterId, vmId), timestamp)
        {
            CfgId = cfgId;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;
            var payload = obj as CfgIdPayload;
            return payload != null && base.Equals(payload) && CfgId.Equals(payload.CfgId);
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so the base hash is scaled by 397 before
            // CfgId's hash is mixed in.
            return base.GetHashCode() * 397 ^ CfgId.GetHashCode();
        }

        public override string Summary => base.Summary + ", " + CfgId;

        public override string ToString()
        {
            return base.ToString() + ", CfgId: " + CfgId;
        }
    }
}
