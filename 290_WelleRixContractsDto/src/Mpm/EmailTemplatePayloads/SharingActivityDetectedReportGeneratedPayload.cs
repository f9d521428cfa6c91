/*
 * Email template data for detected sharing activity. Its members match the new-violation payload,
 * except it adds StoredInSiteName and drops SiteType. Required marks the fields that validation
 * demands.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.EmailTemplatePayloads
{
    [DataContract]
    [Serializable]
    public class SharingActivityDetectedReportGeneratedPayload
    {
        [Required]
        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string UserGroupName { get; set; }

        [DataMember]
        public string SiteDisplayName { get; set; }

        [DataMember]
        public string ItemDisplayName { get; set; }

        [DataMember]
        public string StoredInSiteName { get; set; }

        /// <summary>
        /// On a string, Required rejects null, empty and whitespace-only text by default, so the
        /// recipient email can't be blank.
        /// </summary>
        [Required]
        [DataMember]
        public string UserEmail { get; set; }

        [DataMember]
        public string GroupDisplayName { get; set; }

        /// <summary>
        /// Required never fails on this non-nullable int, nor on the DateTimeOffset, enum and bool
        /// below, since none of them can be null.
        /// </summary>
        [Required]
        [DataMember]
        public int PendingActionsCount { get; set; }

        /// <summary>
        /// Nullable and not Required, so it may be left null.
        /// </summary>
        [DataMember]
        public PermissionLevel? PermissionLevel { get; set; }

        [Required]
        [DataMember]
        public DateTimeOffset Expiration { get; set; }

        [Required]
        [DataMember]
        public ViolationType ViolationType { get; set; }

        [Required]
        [DataMember]
        public string LinkToApprove { get; set; }

        [Required]
        [DataMember]
        public string LinkToRemove { get; set; }

        [Required]
        [DataMember]
        public bool IsAutoRemediationOn { get; set; }

        [Required]
        [DataMember]
        public string LinkToReviewPendingActions { get; set; }

        [Required]
        [DataMember]
        public string ViolationId { get; set; }

        [DataMember]
        public bool IsUser { get; set; }

        [DataMember]
        public bool IsOneDrive { get; set; }

        [DataMember]
        public string Role { get; set; }
    }
}
