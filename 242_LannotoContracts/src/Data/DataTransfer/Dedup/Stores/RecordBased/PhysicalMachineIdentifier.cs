/*
 * Identifies a physical machine by customer ID and machine ID. WriteTo and ReadFrom encode both
 * strings in a binary stream, writing a null customer as an empty string and reading it back as
 * null. SetProperties and GetProperties map the same fields to a string dictionary. Equality and
 * hashing use both IDs, and GetFilePath asks the path provider for this machine's file in each
 * category.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased {
    public class PhysicalMachineIdentifier : EntityIdentifier {

        public string CustomerId;

        public string PmId;

        public PhysicalMachineIdentifier() : base(EntityTypes.PhysicalMachine) { }

        public PhysicalMachineIdentifier(string customerId, string pmId) : base(EntityTypes.PhysicalMachine) {
            CustomerId = customerId;
            PmId = pmId;
        }

        public override void WriteTo(BinaryWriter writer) {
            // An empty customer ID is rejected because it would be written the same way as null
            // and read back as null.
            if (CustomerId != null && CustomerId.Length == 0) { throw new NotSupportedException("Customer ID cannot be empty"); }
            if (PmId == null) { throw new NullReferenceException("PmId are required"); }
            base.WriteTo(writer);
            writer.Write(CustomerId ?? string.Empty);
            writer.Write(PmId);
        }

        public override void ReadFrom(BinaryReader reader, int fileFormatVersion) {
            // Version 1 streams hold a 32-bit value in the customer slot, which is read and
            // discarded, leaving CustomerId as it was.
            if (fileFormatVersion == 1) { reader.ReadInt32(); } 
            else { 
            CustomerId = reader.ReadString();
            if (CustomerId.Length == 0) { CustomerId = null; }
            }
            PmId = reader.ReadString();
        }

        public override string GetFilePath(RealmPathProvider pathProvider, Categories category) {
            switch (category) {
                case Categories.LifetimeDb:
                    return pathProvider.GetLifetimeDbPath(this);
                case Categories.BackupData:
                    return pathProvider.GetBackupDataPath(this);
                case Categories.CustomFile:
                    // Custom files resolve to a fixed Results.altdb file for this machine, and
                    // categories not listed return null.
                    return pathProvider.GetCustomFilePath(new EntityCustomPayload(this, "Results.altdb"));
                default:
                    return null; //unsupported
            }
        }

        public override bool Equals(object obj) {
            if (obj == this) { return true; }
            PhysicalMachineIdentifier other = obj as PhysicalMachineIdentifier;
            if (other == null) { return false; }
            return object.Equals(this.CustomerId, other.CustomerId) && object.Equals(this.PmId, other.PmId);
        }

        public override int GetHashCode() {
            // Combines the two hashes with the multiplier 397. A null ID counts as 0, matching
            // Equals, which treats two nulls as equal.
            return ((CustomerId?.GetHashCode() ?? 0) * 397) ^ (PmId?.GetHashCode() ?? 0);
        }

        public override string Summary => base.Summary + ", " + CustomerId + ", " + PmId;

        public override string ToString() {
            return base.ToString() + " CustomerId: " + CustomerId + ", PmId: " + PmId;
        }

        public override void LogTo(StringBuilder builder) {
            builder.AppendLine($"\t{nameof(EntityTypes)}:   {EntityType}");
            builder.AppendLine("\t"+nameof(CustomerId)+":      "+CustomerId);
            builder.AppendLine("\t"+nameof(PmId)+":    "+PmId);
        }

        public override void SetProperties(IDictionary<string, string> pairs) {
            base.SetProperties(pairs);
            // Both keys must be present. Values are taken as given, so a null CustomerId from
            // GetProperties round-trips as null.
            this.CustomerId = pairs[nameof(CustomerId)];
            this.PmId = pairs[nameof(PmId)];
        }

        public override IDictionary<string, string> GetProperties() {
            IDictionary<string, string> pairs = base.GetProperties();
            pairs[nameof(CustomerId)] = CustomerId;
            pairs[nameof(PmId)] = PmId;
            return pairs;
        }

    }
}
