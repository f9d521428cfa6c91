/*
 * Base for machine identifiers, keyed by an EntityTypes value. Subclasses extend equality, hashing
 * and a string property map. CreateFromProperties picks the subclass from the map's EntityType
 * entry, and DecodeFromProperties hands that factory to PropertyEncoder. EntityType is excluded
 * from serialization, so a subclass has to restore it, as EndPointMachineIdentifier does after
 * deserializing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Contracts
{
    [DataContract]
    [KnownType(typeof(VirtualMachineIdentifier))]
    [KnownType(typeof(PhysicalMachineIdentifier))]
    [KnownType(typeof(EndPointMachineIdentifier))]
    public class EntityIdentifier : IPayload, IRenderableAsProperties, IPropertyProvider
    {
        [IgnoreDataMember]
        public EntityTypes EntityType { get; protected set; }

        /// <summary>
        /// Backed by a byte, so the first four members take the values 0 through 3.
        /// </summary>
        public enum EntityTypes : byte
        {
            VirtualMachine,
            PhysicalMachine,
            EndPointMachine,
            // Realm-level sessions that belong to no single entity.
            Unknown,
            // Appended for the job handler (281): every entity type of a realm (value chosen in
            // this build).
            All = 255,
        }

        protected EntityIdentifier(EntityTypes entityType)
        {
            EntityType = entityType;
        }

        /// <summary>
        /// Only the three machine types have prefixes; Unknown and All throw
        /// NotImplementedException.
        /// </summary>
        public static string GetEntityPrefix(EntityTypes entityTypes)
        {
            switch (entityTypes)
            {
                case EntityTypes.VirtualMachine:
                    return "vm";
                case EntityTypes.PhysicalMachine:
                    return "pm";
                case EntityTypes.EndPointMachine:
                    return EndPointMachineIdentifier.EntityPrefix;
                default:
                    throw new NotImplementedException("not supported entity type");
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requiring the exact same runtime type lets subclasses cast safely in
            // MemberwiseEquals.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            return MemberwiseEquals((EntityIdentifier)obj);
        }

        protected virtual bool MemberwiseEquals(EntityIdentifier other)
        {
            return EntityType.Equals(other.EntityType);
        }

        public override int GetHashCode()
        {
            return EntityType.GetHashCode();
        }

        public virtual void SetProperties(IDictionary<string, string> pairs)
        {
            // Compares against the enum name, such as "PhysicalMachine". A map for another type
            // throws, and if pairs is a Dictionary, a missing key throws too.
            if (pairs["EntityType"] != EntityType.ToString())
            {
                throw new InvalidOperationException("EntityIdenfier property does not match the EntityType");
            }
        }

        public virtual IDictionary<string, string> GetProperties()
        {
            // Returns a new dictionary on each call, so subclasses can add their keys without
            // touching shared state.
            return new Dictionary<string, string> { ["EntityType"] = EntityType.ToString() };
        }

        public static EntityIdentifier CreateFromProperties(IDictionary<string, string> properties)
        {
            // Matches on enum member names and returns a new instance from the subclass's
            // parameterless constructor. Any other value, including Unknown and All, throws.
            switch (properties["EntityType"])
            {
                case nameof(EntityTypes.VirtualMachine):
                    return new VirtualMachineIdentifier();
                case nameof(EntityTypes.PhysicalMachine):
                    return new PhysicalMachineIdentifier();
                case nameof(EntityTypes.EndPointMachine):
                    return new EndPointMachineIdentifier();
                default:
                    throw new NotImplementedException("not supported entity type");
            }
        }

        public static T DecodeFromProperties<T>(string properties) where T : EntityIdentifier
        {
            // The cast to T throws InvalidCastException when the encoded type is a different
            // subclass than T.
            return PropertyEncoder.Decode(properties, props => (T)CreateFromProperties(props));
        }

        public override string ToString()
        {
            return $"EntityType: {EntityType}";
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            // Iterates the virtual GetProperties, so subclass fields are rendered too. Writes
            // through the indexer, so duplicate keys are overwritten.
            foreach (var prop in GetProperties())
            {
                props[prop.Key] = prop.Value;
            }
        }
    }
}
