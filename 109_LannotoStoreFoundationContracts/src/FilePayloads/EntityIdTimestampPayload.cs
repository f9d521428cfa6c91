/*
 * Extends EntityIdPayload with a timestamp that takes part in equality, hashing and the string
 * form. Two payloads with the same entity and id but different timestamps are therefore distinct.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Contracts.FilePayloads
{
    [DataContract]
    public class EntityIdTimestampPayload : EntityIdPayload
    {
        [DataMember]
        public DateTime Timestamp;

        public EntityIdTimestampPayload(EntityIdentifier entity, int id, DateTime timestamp) :
            base(entity, id)
        {
            Timestamp = timestamp;
        }

        public override bool Equals(object obj)
        {
            // The same reference is equal without comparing fields.
            if (obj == this)
            {
                return true;
            }
            // The as cast yields null for a null argument or an unrelated type, so those compare
            // unequal.
            EntityIdTimestampPayload other = obj as EntityIdTimestampPayload;
            return other != null && base.Equals(other) && Timestamp.Equals(other.Timestamp);
        }

        public override int GetHashCode()
        {
            // Multiplies the base hash by 1237 before the XOR so that the base and timestamp parts
            // mix; equal objects still get equal hashes.
            return (base.GetHashCode() * 1237) ^ Timestamp.GetHashCode();
        }

        public override string ToString()
        {
            // The K specifier appends Z for UTC, an offset for local times and nothing for
            // unspecified kind.
            return base.ToString() + ", Timestamp: " + Timestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK");
        }
    }
}
