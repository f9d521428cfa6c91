/*
 * Data contract describing one entity, covering its names and type, its parent, its primary
 * account, approval and access flags, activated apps, sync state, Vellarel-side ids, service
 * briefs and a subscription tier. Parent and primary account are carried as ids plus display
 * values rather than as nested objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PublicApi.Billing;

namespace WelleRix.Contracts.Dto.SupportApi.Entity
{
    [DataContract]
    public class EntityBrief
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public string EntityTypeCode { get; set; }
        /// <summary>
        /// Both parent fields are plain strings; nothing here requires them to be set together.
        /// </summary>
        [DataMember]
        public string ParentEntityId { get; set; }
        [DataMember]
        public string ParentDisplayName { get; set; }
        [DataMember]
        public string PrimaryAccountId { get; set; }
        [DataMember]
        public string PrimaryAccountEmail { get; set; }
        [DataMember]
        public string WindowsTimezoneDisplayName { get; set; }
        [DataMember]
        public bool Approved { get; set; }
        [DataMember]
        public bool HasPortalAccess { get; set; }
        /// <summary>
        /// The list of apps which are active for consumers.
        /// </summary>
        [DataMember]
        public List<CloudApp> ActivatedApps{ get; set; }
        [DataMember]
        public DateTime CreateTimestamp { get; set; }
        [DataMember]
        public DateTime UpdateTimestamp { get; set; }
        /// <summary>
        /// Nullable, so it can be absent, while the create and update timestamps above cannot.
        /// </summary>
        [DataMember]
        public DateTime? LastApPortalSync { get; set; }
        [DataMember]
        public bool RequiredReSync { get; set; }
        [DataMember]
        public bool Active { get; set; }
        /// <summary>
        /// When true, the Vellarel id members carry the matching ids in that system.
        /// </summary>
        [DataMember]
        public bool ManagedByVellarel { get; set; }
        [DataMember]
        public string VellarelEntityId { get; set; }
        [DataMember]
        public string VellarelPrimaryAccountId { get; set; }
        /// <summary>
        /// Null until assigned, like ActivatedApps, so readers must handle null.
        /// </summary>
        [DataMember]
        public List<EntityServiceBrief> EntityServiceBriefs { get; set; }
        [DataMember]
        public SubscriptionTier OfficeSubscriptionTier { get; set; }
        [DataMember]
        public bool IsWeldara { get; set; }
    }

}
