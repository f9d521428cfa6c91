/*
 * Keys a numbered file of an entity; two payloads match only when runtime type, entity and Id all
 * match.
 */
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Contracts.FilePayloads
{
    [DataContract]
    public class EntityIdPayload : EntityPayload
    {
        [DataMember]
        public int Id;

        public EntityIdPayload(EntityIdentifier entity, int id) : base(entity)
        {
            Id = id;
        }

        public override bool Equals(object obj)
        {
            var other = obj as EntityIdPayload;
            return other != null && base.Equals(other) && Id == other.Id;
        }

        /// <summary>
        /// Mixes the entity's hash, multiplied by 853, with Id by exclusive or.
        /// </summary>
        public override int GetHashCode()
        {
            return (base.GetHashCode() * 853) ^ Id;
        }

        public override string ToString()
        {
            return base.ToString() + ", Id: " + Id;
        }
    }
}
