/*
 * Keys one version of an entity's file by entity plus timestamp, so each version maps to its own
 * file.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Contracts.FilePayloads
{
    /// <summary>
    /// Payload of an entity's versioned files (mappings, interims, timestamps).
    /// </summary>
    [DataContract]
    public class EntityTimestampPayload : EntityPayload
    {
        [DataMember]
        public DateTime Timestamp;

        public EntityTimestampPayload(EntityIdentifier entity, DateTime timestamp) : base(entity)
        {
            Timestamp = timestamp;
        }

        public override bool Equals(object obj)
        {
            var other = obj as EntityTimestampPayload;
            // DateTime.Equals compares ticks only and ignores Kind, so the same clock value marked
            // UTC and Local counts as equal.
            return other != null && base.Equals(other) && Timestamp.Equals(other.Timestamp);
        }

        public override int GetHashCode()
        {
            return (base.GetHashCode() * 397) ^ Timestamp.GetHashCode();
        }

        public override string ToString()
        {
            // Printed to whole seconds, with K adding the zone marker, so timestamps a fraction of
            // a second apart print alike yet stay unequal.
            return base.ToString() + ", Timestamp: " + Timestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK");
        }
    }
}
