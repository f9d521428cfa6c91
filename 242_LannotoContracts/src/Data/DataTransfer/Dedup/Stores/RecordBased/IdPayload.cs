/*
 * Payload holding a single integer id with subcategory 0, where the id also serves as its hash
 * code and its summary.
 */
namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased
{
    public class IdPayload : Lannoto.Store.Contracts.IPayload
    {
        public int Id;

        public IdPayload()
        {
        }

        public IdPayload(int id)
        {
            Id = id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;
            var payload = obj as IdPayload;
            // With two arguments, Equals resolves to the static object.Equals, which boxes both
            // ints and compares their values.
            return payload != null && Equals(Id, payload.Id);
        }

        public override int GetHashCode()
        {
            return Id;
        }

        public string Summary => Id.ToString();

        public override string ToString()
        {
            return string.Format("Id: {0}", Id);
        }

        public byte SubCategory => 0;
    }
}
