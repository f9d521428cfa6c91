/*
 * Email template data for a newly detected violation. It names the user or group, site and item
 * involved, with approve, remove and review links and an expiration. Required marks the fields
 * that data-annotation validation demands.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.EmailTemplatePayloads
{
    [DataContract]
    [Serializable]
    public class NewViolationsDetectedReportGeneratedPayload
    {
        /// <summary>
        /// On a string, Required rejects null, empty and whitespace-only values by default.
        /// </summary>
        [Required]
        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string UserGroupName { get; set; }

        [DataMember]
        public string SiteDisplayName { get; set; }

        [DataMember]
        public string SiteType { get; set; }

        [DataMember]
        public string ItemDisplayName { get; set; }

        [Required]
        [DataMember]
        public string UserEmail { get; set; }

        [DataMember]
        public string GroupDisplayName { get; set; }

        /// <summary>
        /// Required only rejects null. So on this non-nullable int, and on the DateTimeOffset, enum
        /// and bool marked below, any value passes.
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
