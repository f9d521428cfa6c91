/*
 * Base key for an entity's files; subclasses add one field and chain Equals, GetHashCode and
 * ToString to these.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Contracts.FilePayloads
{
    /// <summary>
    /// Payload of files that belong to one entity.
    /// </summary>
    [DataContract]
    public class EntityPayload : BasePayload
    {
        [DataMember]
        public EntityIdentifier Entity;

        public EntityPayload(EntityIdentifier entity)
        {
            Entity = entity ?? throw new ArgumentNullException(nameof(entity));
        }

        public override bool Equals(object obj)
        {
            var other = obj as EntityPayload;
            // The runtime types must be identical, so an EntityPayload and an
            // EntityTimestampPayload for the same entity never compare equal, even when a subclass
            // calls base.Equals.
            return other != null && other.GetType() == GetType() && Entity.Equals(other.Entity);
        }

        public override int GetHashCode()
        {
            return Entity.GetHashCode();
        }

        public override string ToString()
        {
            return "Entity: " + Entity;
        }
    }
}
