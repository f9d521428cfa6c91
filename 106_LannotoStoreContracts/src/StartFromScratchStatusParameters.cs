using System;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    [DataContract]
    public class StartFromScratchStatusParameters
    {
        [DataMember]
        public ResetBackupReason Reason;

        [DataMember]
        public Guid RealmId;

        /// <summary>
        /// The entity type of this identifier.
        /// MUST be set prior to Entity member if to be set at all.
        /// </summary>
        [DataMember]
        public EntityIdentifier.EntityTypes EntityType
        {
            // The setter rejects a type that differs from an already assigned Entity, so set
            // EntityType before Entity, or not at all.
            get { return _entityType; }
            set
            {
                if ((Entity != null) && (value != Entity.EntityType))
                    throw new ArgumentException();
                _entityType = value;
            }
        }

        [IgnoreDataMember]
        private EntityIdentifier.EntityTypes _entityType;

        [IgnoreDataMember]
        private EntityIdentifier _entity;

        /// <summary>
        /// The identifier of the entity to which this instance pertains.
        /// </summary>
        [DataMember]
        public EntityIdentifier Entity
        {
            get { return _entity; }
            set
            {
                // Assigning an Entity overwrites EntityType with the entity's own type; assigning
                // null keeps the previous type.
                _entity = value;
                if (value != null)
                    _entityType = value.EntityType;
            }
        }

        [DataMember]
        public Guid InstallationId = Guid.Empty;
    }
}
