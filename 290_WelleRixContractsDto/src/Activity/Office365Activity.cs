/*
 * Defines two data contracts for a tenant-scoped job: Office365Activity names the job, its
 * request, the entity, tenant and domain it works on and how it is shown, and Office365Progress
 * reports status and effort. Progress is held as a nested member, so both serialize as one object
 * graph.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Activity
{
    [Serializable]
    [DataContract]
    public class Office365Activity
    {
        /// <summary>
        /// Constructed activities start visible in the UI.
        /// </summary>
        public Office365Activity()
        {
            HideFromUi = false;
        }

        [DataMember]
        public Office365JobType JobType { get; set; }

        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public string RequestId { get; set; }

        /// <summary>
        /// Both dates are non-nullable DateTime, so an unset value is DateTime.MinValue rather than
        /// null.
        /// </summary>
        [DataMember]
        public DateTime RequestDate { get; set; }

        [DataMember]
        public DateTime ProgressLastUpdatedDate { get; set; }

        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public string TenantId { get; set; }

        [DataMember]
        public string ParentEntityId { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string DomainId { get; set; }

        [DataMember]
        public string DomainName { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public bool HideFromUi { get; set; }

        [DataMember]
        public Office365Progress Progress { get; set; }

        [DataMember]
        public Office365ServicePrincipalType ServicePrincipalType { get; set; }

        [DataMember]
        public Office365ResourceType ResourceType { get; set; }
    }

    [Serializable]
    [DataContract]
    public class Office365Progress
    {
        [DataMember]
        public Office365JobStatus JobStatus { get; set; }

        [DataMember]
        public long ProcessedEffort { get; set; }

        [DataMember]
        public long TotalEstimatedEffort { get; set; }

        /// <summary>
        /// Percentage is nullable, so a missing figure stays distinct from zero; ProcessedEffort
        /// and TotalEstimatedEffort are counted in EffortUnits.
        /// </summary>
        [DataMember]
        public int? Percentage { get; set; }

        [DataMember]
        public UnitType EffortUnits { get; set; }

        [DataMember]
        public bool ShowMarquee { get; set; }
    }
}
