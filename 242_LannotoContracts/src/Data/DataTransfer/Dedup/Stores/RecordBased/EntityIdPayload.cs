/*
 * Entity payload extended with an integer id, where equality needs both the entity and the id to
 * match.
 */
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Stores.RecordBased;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased
{
    public class EntityIdPayload : EntityPayload
    {
        public int Id;

        public EntityIdPayload(byte subcategory) : base(subcategory)
        {
        }

        public EntityIdPayload(EntityIdentifier entity, int id) : base(entity)
        {
            Id = id;
        }


        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;
            var payload = obj as EntityIdPayload;
            return payload != null && base.Equals(payload) && Id.Equals(payload.Id);
        }

        public override string Summary => base.Summary + ", " + Id;

        public override int GetHashCode()
        {
            // The base hash is multiplied by 853 and then XORed with the raw id. For example, a
            // base hash of 1 with Id 5 gives 853 ^ 5 = 848.
            return base.GetHashCode() * 853 ^ Id;
        }

        public override string ToString()
        {
            return $"{base.ToString()}, Id: {Id}";
        }
    }
}
