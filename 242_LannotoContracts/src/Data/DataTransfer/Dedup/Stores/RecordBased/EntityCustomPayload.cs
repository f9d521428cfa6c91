/*
 * Entity payload extended with a file name that is compared and hashed without regard to case. For
 * example, "A.vhd" and "a.VHD" on the same entity make equal payloads.
 */
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Stores.RecordBased;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased
{
    public class EntityCustomPayload : EntityPayload
    {
        public string Filename;

        public EntityCustomPayload(byte subcategory) : base(subcategory)
        {
        }

        public EntityCustomPayload(EntityIdentifier entity, string filename) : base(entity)
        {
            Filename = filename;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;
            var payload = obj as EntityCustomPayload;
            // The static string.Equals is used, so two null file names compare equal.
            return payload != null && base.Equals(payload) && string.Equals(Filename, payload.Filename, System.StringComparison.OrdinalIgnoreCase);
        }

        public override string Summary => base.Summary + ", " + Filename;

        public override int GetHashCode()
        {
            // The case-insensitive comparer's hash pairs with the case-insensitive Equals above.
            // The default string hash would give equal payloads different hashes.
            return base.GetHashCode() * 727 ^ System.StringComparer.OrdinalIgnoreCase.GetHashCode(Filename);
        }

        public override string ToString()
        {
            return base.ToString() + ", Filename: " + Filename;
        }
    }
}
