/*
 * Identifies a virtual machine by customer, cluster and VM ID. The binary form writes the three
 * strings in that order, storing a null customer as an empty string and reading it back as null.
 * The property map, Equals, GetHashCode and Summary use the same three fields. The parameterless
 * constructor is internal, so code outside this assembly must supply the IDs, while
 * CreateFromProperties in the base class can still build a blank instance.
 */
using Lannoto.Common.Core;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased {
    public class VirtualMachineIdentifier : EntityIdentifier {

        public string CustomerId;

        public string ClusterId;

        public string VmId;

        internal VirtualMachineIdentifier() : base(EntityTypes.VirtualMachine) { }

        public VirtualMachineIdentifier(string customerId, string clusterId, string vmId) : base(EntityTypes.VirtualMachine) {
            CustomerId = customerId; ClusterId = clusterId; VmId = vmId;
        }

        /// <summary>
        /// Only CustomerId may be null, and ClusterId and VmId are required. An empty customer ID
        /// is refused because it would read back as null.
        /// </summary>
        public override void WriteTo(BinaryWriter writer) {
            if (CustomerId != null && CustomerId.Length == 0) { throw new NotSupportedException("Customer ID cannot be empty"); }
            if (ClusterId == null || VmId == null) { throw new NullReferenceException("ClusterId and VmId are required"); }
            // The order of these three writes must match the reads in ReadFrom.
            writer.Write(CustomerId ?? string.Empty);
            writer.Write(ClusterId);
            writer.Write(VmId);
        }

        public override void ReadFrom(BinaryReader reader, int fileFormatVersion) {
            // For version 1 the 32-bit value in the customer slot is consumed, and CustomerId
            // keeps its current value.
            if (fileFormatVersion == 1) { reader.ReadInt32(); }
            else {
            CustomerId = reader.ReadString();
            if (CustomerId.Length == 0) { CustomerId = null; }
            }
            ClusterId = reader.ReadString();
            VmId = reader.ReadString();
        }

        public override string GetFilePath(RealmPathProvider pathProvider, Categories category) {
            switch (category) {
                case Categories.LifetimeDb:
                    // Only lifetime database and backup data paths exist for a VM. Any other
                    // category, including custom files, returns null.
                    return pathProvider.GetLifetimeDbPath(CustomerId, ClusterId, VmId);
                case Categories.BackupData:
                    return pathProvider.GetBackupDataPath(CustomerId, ClusterId, VmId);
                default:
                    return null; //unsupported
            }
        }

        public override bool Equals(object obj) {
            if (obj == this) { return true; }
            VirtualMachineIdentifier other = obj as VirtualMachineIdentifier;
            if (other == null) { return false; }
            return object.Equals(this.CustomerId, other.CustomerId) && object.Equals(this.ClusterId, other.ClusterId) && object.Equals(this.VmId, other.VmId);
        }

        public override int GetHashCode() {
            // Hashes the three IDs with the multiplier 397 and treats null as 0, so identifiers
            // that are equal under Equals hash alike.
            return (((CustomerId?.GetHashCode() ?? 0) * 397) ^ (ClusterId?.GetHashCode() ?? 0)) * 397 ^ (VmId?.GetHashCode() ?? 0);
        }

        /// <summary>
        /// Unlike the physical machine form, the summary and ToString leave out the entity type.
        /// </summary>
        public override string Summary => CustomerId + ", " + ClusterId + ", " + VmId;

        public override void SetProperties(IDictionary<string, string> pairs) {
            base.SetProperties(pairs);
            this.CustomerId = pairs[nameof(CustomerId)];
            this.ClusterId = pairs[nameof(ClusterId)];
            this.VmId = pairs[nameof(VmId)];
        }

        public override IDictionary<string, string> GetProperties() {
            IDictionary<string, string> pairs = base.GetProperties();
            pairs[nameof(CustomerId)] = CustomerId;
            pairs[nameof(ClusterId)] = ClusterId;
            pairs[nameof(VmId)] = VmId;
            return pairs;
        }

        public override string ToString() {
            return "CustomerId: " + CustomerId + ", ClusterId: " + ClusterId + ", VmId: " + VmId;
        }

        public override void LogTo(StringBuilder builder) {
            builder.AppendLine($"\t{nameof(EntityTypes)}:   {EntityType}");
            builder.AppendLine("\t"+nameof(CustomerId)+":      "+CustomerId);
            builder.AppendLine("\t"+nameof(ClusterId)+":   "+ClusterId);
            builder.AppendLine("\t"+nameof(VmId)+":    "+VmId);
        }
    }
}
