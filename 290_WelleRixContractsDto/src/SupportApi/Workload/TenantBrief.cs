/*
 * Data contract describing one tenant, covering its domain and tenant ids, owner, granted version,
 * subscription tier, data centre placement, cloud app and a set of status flags, with creation and
 * update timestamps.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.SupportApi.Workload
{
    [DataContract]
    public class TenantBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string DomainName { get; set; }

        [DataMember]
        public string TenantId { get; set; }

        [DataMember]
        public string OwnerId { get; set; }

        [DataMember]
        public string OwnerDisplayName { get; set; }

        /// <summary>
        /// Plain int, so an unset version reads as zero.
        /// </summary>
        [DataMember]
        public int GrantedVersion { get; set; }

        /// <summary>
        /// This and the later bool flags read as false when not sent.
        /// </summary>
        [DataMember]
        public bool HasAdapters { get; set; }

        [DataMember]
        public bool ShowProgress { get; set; }

        [DataMember]
        public SubscriptionTier SubscriptionTier { get; set; }

        /// <summary>
        /// DataCentre and DataCentreRegion are nullable enums, so a tenant can leave either unset,
        /// while SubscriptionTier and CloudApp always hold a value.
        /// </summary>
        [DataMember]
        public DataCentre? DataCentre { get; set; }

        [DataMember]
        public DataCentreRegion? DataCentreRegion { get; set; }

        [DataMember]
        public DateTime CreateTimestamp { get; set; }

        [DataMember]
        public DateTime UpdateTimestamp { get; set; }

        [DataMember]
        public bool Active { get; set; }
        [DataMember]
        public CloudApp CloudApp { get; set; }

        [DataMember]
        public bool TeamsProtectedApisApproved { get; set; }

        [DataMember]
        public bool IsTenantDeleted { get; set; }

        [DataMember]
        public bool IsAirvPluginActive { get; set; }
    }
}
