/*
 * Payload that carries no data: every EmptyPayload equals every other one, and it reports
 * subcategory 0.
 */
namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased
{
    public class EmptyPayload : Lannoto.Store.Contracts.IPayload
    {
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;
            return obj is EmptyPayload;
        }

        public override int GetHashCode()
        {
            // A constant 0 keeps the hash consistent with Equals, which treats all instances as
            // equal.
            return 0;
        }

        public string Summary => "Empty";

        public override string ToString()
        {
            return GetType().Name;
        }

        public byte SubCategory => 0;
    }
}
