using Lannoto.Common.Tracing.Formatters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Describes all necessary data about reset corruption request.
    /// </summary>
    [DataContract]
    public class ResetCorruptionDetail : IRenderableAsProperties
    {
        /// <summary>
        /// Triggered because <see cref="Reason"/> action occurs.
        /// </summary>
        [DataMember]
        public ResetBackupReason Reason;

        /// <summary>
        /// Triggered because <see cref="TriggerType"/> action is requested.
        /// </summary>
        [DataMember]
        public ResetBackupTriggerType TriggerType;

        [IgnoreDataMember]
        private EntityIdentifier.EntityTypes _entityType;

        [DataMember]
        public EntityIdentifier.EntityTypes EntityType
        {
            get
            {
                return _entityType;
            }
            set
            {
                // The type must match the entity when one is set; when the entity is null any type
                // is accepted.
                if (Entity != null && value != Entity.EntityType)
                {
                    throw new ArgumentException();
                }

                _entityType = value;
            }
        }

        [IgnoreDataMember]
        private EntityIdentifier _entity;

        /// <summary>
        /// Triggered for a particular entity.
        /// </summary>
        [DataMember]
        public EntityIdentifier Entity
        {
            get
            {
                return _entity;
            }
            set
            {
                _entity = value;

                if (value != null)
                {
                    // Setting Entity forces EntityType to match. A null entity leaves the previous
                    // type in place.
                    _entityType = value.EntityType;
                }
            }
        }

        /// <summary>
        /// Triggered for a particular installation.
        /// </summary>
        [DataMember]
        public Guid InstallationId = Guid.Empty;

        /// <summary>
        /// Triggered for a specific realm.
        /// </summary>
        [DataMember]
        public Guid RealmId = Guid.Empty;

        /// <summary>
        /// Creates default instance.
        /// </summary>
        public ResetCorruptionDetail()
        {
        }

        /// <summary>
        /// Creates default instance.
        /// </summary>
        private ResetCorruptionDetail(ResetBackupReason reason, ResetBackupTriggerType triggerType)
        {
            Reason = reason;
            TriggerType = triggerType;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return Reason.ToString();
        }

        /// <summary>
        /// Create new <see cref="ResetCorruptionDetail"/> for deleting whole installation root.
        /// </summary>
        /// <param name="installationId"></param>
        /// <param name="triggerType"></param>
        public static ResetCorruptionDetail CreateDeleteRootDetail(Guid installationId, ResetBackupTriggerType triggerType = ResetBackupTriggerType.Manually)
        {
            return new ResetCorruptionDetail(ResetBackupReason.DeleteRoot, triggerType)
            {
                InstallationId = installationId
            };
        }

        /// <summary>
        /// Create new <see cref="ResetCorruptionDetail"/> for deleting particular realm.
        /// </summary>
        /// <param name="installationId"></param>
        /// <param name="realmId"></param>
        /// <param name="entityType"></param>
        /// <param name="triggerType"></param>
        public static ResetCorruptionDetail CreateDeleteRealmDetail(
            Guid installationId,
            Guid realmId,
            EntityIdentifier.EntityTypes entityType,
            ResetBackupTriggerType triggerType = ResetBackupTriggerType.Manually)
        {
            return new ResetCorruptionDetail(ResetBackupReason.DeleteRealm, triggerType)
            {
                RealmId = realmId,
                EntityType = entityType,
                InstallationId = installationId
            };
        }

        /// <summary>
        /// Create new <see cref="ResetCorruptionDetail"/> for deleting entity.
        /// </summary>
        /// <param name="installationId"></param>
        /// <param name="realmId"></param>
        /// <param name="entity"></param>
        /// <param name="triggerType"></param>
        public static ResetCorruptionDetail CreateDeleteEntityDetail(Guid installationId, Guid realmId, EntityIdentifier entity, ResetBackupTriggerType triggerType = ResetBackupTriggerType.Manually)
        {
            return new ResetCorruptionDetail(ResetBackupReason.DeleteEntity, triggerType)
            {
                RealmId = realmId,
                Entity = entity,
                InstallationId = installationId
            };
        }

        /// <inheritdoc />
        /// <summary>
        /// Returns true if defined <see cref="ResetCorruptionDetail"/> instances are considered equal.
        /// </summary>
        /// <param name="obj"></param>
        public override bool Equals(object obj)
        {
            if (obj == this)
            {
                return true;
            }

            if (obj is ResetCorruptionDetail other)
            {
                return Reason.Equals(other.Reason) &&
                       InstallationId.Equals(other.InstallationId) &&
                       RealmId.Equals(other.RealmId) &&
                       TriggerType.Equals(other.TriggerType) &&
                       EntityType.Equals(other.EntityType) &&
                       Equals(Entity, other.Entity);
            }

            // Null and other types are never equal.
            return false;
        }

        /// <inheritdoc />
        /// <summary>
        /// Returns hash code for defined data
        /// </summary>
        public override int GetHashCode()
        {
            return
                Reason.GetHashCode() ^
                InstallationId.GetHashCode() ^
                RealmId.GetHashCode() ^
                (Entity != null ? Entity.GetHashCode() : 789) ^
                EntityType.GetHashCode() ^
                TriggerType.GetHashCode();
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            props.Add(nameof(Reason), Reason);
            props.Add(nameof(InstallationId), InstallationId);
            props.Add(nameof(RealmId), RealmId);
            props.Add(nameof(EntityType), EntityType);
            props.Add(nameof(Entity), Entity);
            props.Add(nameof(TriggerType), TriggerType);
        }
    }
}
