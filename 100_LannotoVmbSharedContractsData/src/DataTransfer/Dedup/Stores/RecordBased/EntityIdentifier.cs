/*
 * Gives machine identifiers a common base that is distinguished only by its EntityType, and keeps
 * that type consistent across serialization and property dictionaries. Two subclasses are
 * registered as known types. GetProperties and RenderTo export the type, and SetProperties checks
 * it. CreateFromProperties turns the stored name back into the matching subclass, and
 * DecodeFromProperties uses it as the factory passed to PropertyEncoder.Decode. Equality and
 * hashing follow the same single value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using EntityTypes = Lannoto.Store.Contracts.EntityIdentifier.EntityTypes;

namespace Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Stores.RecordBased
{
    [DataContract]
    [KnownType(typeof(VirtualMachineIdentifier))]
    [KnownType(typeof(PhysicalMachineIdentifier))]
    public abstract class EntityIdentifier : IPayload, IPropertyProvider, IRenderableAsProperties
    {
        /// <summary>
        /// Not serialized; each subclass constructor supplies it, and it is restored from the
        /// concrete type on deserialization, so a deserialized instance still carries the right type.
        /// </summary>
        [IgnoreDataMember]
        public EntityTypes EntityType { get; private set; }
        protected EntityIdentifier(EntityTypes entityType)
        {
            EntityType = entityType;
        }

        /// <summary>
        /// Any other subclass keeps the enum's default value here, because the serializer does not
        /// run constructors.
        /// </summary>
        [OnDeserializing]
        private void RestoreEntityType(StreamingContext context)
        {
            if (this is VirtualMachineIdentifier)
                EntityType = EntityTypes.VirtualMachine;
            else if (this is PhysicalMachineIdentifier)
                EntityType = EntityTypes.PhysicalMachine;
        }

        public override string ToString()
        {
            return $"EntityType: {EntityType}";
        }

        public virtual void SetProperties(IDictionary<string, string> pairs)
        {
            string entityType = pairs["EntityType"];
            // Compares the enum's name, e.g. "VirtualMachine", and a missing key already fails at
            // the lookup above.
            if (entityType != this.EntityType.ToString())
            {
                throw new InvalidOperationException(
                    "EntityIdenfier property does not match the EntityType");
            }
        }

        public virtual IDictionary<string, string> GetProperties()
        {
            return new Dictionary<string, string>
            {
                ["EntityType"] = this.EntityType.ToString()
            };
        }

        public static EntityIdentifier CreateFromProperties(IDictionary<string, string> properties)
        {
            string stype = properties["EntityType"];
            // This is a case-sensitive match on the names that GetProperties writes, so any other
            // spelling, including lowercase, throws.
            switch (stype)
            {
                case "VirtualMachine":
                    return new VirtualMachineIdentifier();
                case "PhysicalMachine":
                    return new PhysicalMachineIdentifier();
                default:
                    throw new NotImplementedException("not supported entity type");
            }
        }

        public static T DecodeFromProperties<T>(string properties) where T : EntityIdentifier
        {
            // The cast through object lets the factory's base-typed result be returned as T, and
            // it throws InvalidCastException when the stored type is not T.
            return PropertyEncoder.Decode<T>(properties, (props) => (T)(object) CreateFromProperties(props));
        }

        #region Eq
        public override bool Equals(object obj)
        {
            if (obj == this)
                return true;
            EntityIdentifier i = obj as EntityIdentifier;
            if (i != null)
            {
                // Only the type is compared, so any two VirtualMachineIdentifier instances are
                // equal unless a subclass overrides this.
                return EntityType.Equals(i.EntityType);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return EntityType.GetHashCode();
        }
        #endregion

        public virtual void RenderTo(IDictionary<string, object> props)
        {
            // Stores the enum value itself, where GetProperties stores its string form.
            props["EntityType"] = EntityType;
        }
    }
}
