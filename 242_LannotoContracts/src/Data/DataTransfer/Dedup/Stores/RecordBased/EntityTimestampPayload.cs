/*
 * Entity payload extended with a timestamp, matching only when both the entity and the timestamp
 * are equal.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Stores.RecordBased;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased
{
    public class EntityTimestampPayload : EntityPayload
    {
        public DateTime Timestamp;

        public EntityTimestampPayload(byte subcategory) : base(subcategory)
        {
        }

        public EntityTimestampPayload(EntityIdentifier entity, DateTime timestamp) : base(entity)
        {
            Timestamp = timestamp;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;
            var payload = obj as EntityTimestampPayload;
            // DateTime.Equals compares ticks only, so equal ticks with a different Kind still
            // count as equal.
            return payload != null && base.Equals(payload) && Timestamp.Equals(payload.Timestamp);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() * 397 ^ Timestamp.GetHashCode();

        }

        /// <summary>
        /// Summary uses the compact form without separators, while ToString uses the extended one.
        /// In both, K appends Z for UTC, the offset for local time and nothing for an unspecified
        /// kind.
        /// </summary>
        public override string Summary => base.Summary + ", " + Timestamp.ToString("yyyyMMdd'T'HHmmssK");

        public override string ToString()
        {
            return base.ToString() + ", Timestamp: " + Timestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK");
        }
    }
}
