/*
 * Describes one entity with a UTC version range and host labels, and can be serialized as a data
 * contract. Equality and hashing use only Entity and VersionRange, so two instances that differ
 * only in EntityName, HostName or HostId are equal. RenderTo exposes Entity, VersionRange and
 * HostId for tracing.
 */
using Lannoto.Common.Tracing.Formatters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    [DataContract]
    public class AffectedEntity : IRenderableAsProperties, IEquatable<AffectedEntity>
    {
        [DataMember]
        public EntityIdentifier Entity { get; set; }

        private (DateTime from, DateTime to) versionRange;

        [DataMember]
        public (DateTime from, DateTime to) VersionRange
        {
            get => versionRange;
            // Both ends must have DateTimeKind.Utc. A Local or Unspecified end throws
            // ArgumentException and leaves the stored range unchanged. The parameterless
            // constructor never runs this setter, so its range keeps the default value.
            set
            {
                if (value.from.Kind == DateTimeKind.Utc && value.to.Kind == DateTimeKind.Utc)
                {
                    versionRange = value;
                }
                else
                {
                    throw new ArgumentException(nameof(value));
                }
            }
        }

        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostId { get; set; }

        public AffectedEntity()
        {
        }

        public AffectedEntity(EntityIdentifier entity, (DateTime from, DateTime to) versionRange)
        {
            Entity = entity;
            VersionRange = versionRange;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AffectedEntity);
        }

        public bool Equals(AffectedEntity other)
        {
            // The runtime types must match exactly, so an instance of a derived type never equals
            // a base instance.
            return ReferenceEquals(other, this)
                   || other != null && GetType() == other.GetType()
                   && MemberwiseEquals(other);
        }

        protected bool MemberwiseEquals(AffectedEntity other)
        {
            return Equals(Entity, other.Entity) && Equals(VersionRange, other.VersionRange);
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(Entity);
            hash.Add(VersionRange.GetHashCode());
            return hash.ToHashCode();
        }

        /// <summary>
        /// Writes through the indexer, so keys already in props are overwritten instead of causing
        /// an exception.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(Entity)] = Entity;
            props[nameof(VersionRange)] = VersionRange;
            props[nameof(HostId)] = HostId;
        }
    }
}
