/*
 * Identifies an entity's file by entity, file name and compression flag, for use as a key;
 * equality and hashing build on EntityPayload's.
 */
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Contracts.FilePayloads
{
    /// <summary>
    /// Payload of a file that an entity stores under its own name.
    /// </summary>
    [DataContract]
    public class EntityCustomPayload : EntityPayload
    {
        [DataMember]
        public string Filename;

        [DataMember]
        public bool Compressed;

        [DataMember]
        public bool IsProtected;

        public EntityCustomPayload(EntityIdentifier entity, string filename, bool compressed, bool isProtected) : base(entity)
        {
            Filename = filename;
            Compressed = compressed;
            IsProtected = isProtected;
        }

        /// <summary>
        /// Equal when base equality holds (same runtime type and entity), the names match by
        /// ordinal string comparison and Compressed matches; IsProtected takes no part.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as EntityCustomPayload;
            return other != null && base.Equals(other) && Filename == other.Filename && Compressed == other.Compressed;
        }

        /// <summary>
        /// Only the entity and the name feed the hash, with a null name counting as 0, which stays
        /// consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return (base.GetHashCode() * 397) ^ (Filename?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return base.ToString() + ", Filename: " + Filename + (Compressed ? " (compressed)" : "");
        }
    }
}
