using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using IPayload = Lannoto.Store.Contracts.IPayload;

namespace Lannoto.Contracts.Deduplication.Stores.RecordBased
{
    /// <summary>
    /// A file of a deduplication store named by its category and payload (the entity, timestamp,
    /// id or config id that the file name and folder are built from).
    /// </summary>
    public class Record
    {
        public readonly Categories Category;

        public readonly IPayload Payload;

        public Record(Categories category, IPayload payload)
        {
            Category = category;
            Payload = payload;
        }

        /// <summary>
        /// The category and what the payload names (entity, timestamp, id), for traces.
        /// </summary>
        public string Summary => $"{Category}: {PayloadSummary(Payload)}";

        public override string ToString()
        {
            return Summary;
        }

        private static string PayloadSummary(IPayload payload)
        {
            switch (payload)
            {
                case null:
                    return "no payload";
                case EntityPayload entityPayload:
                    return entityPayload.Summary;
                case IdPayload idPayload:
                    return idPayload.Summary;
                case EmptyPayload emptyPayload:
                    return emptyPayload.Summary;
                default:
                    return payload.ToString();
            }
        }
    }
}
