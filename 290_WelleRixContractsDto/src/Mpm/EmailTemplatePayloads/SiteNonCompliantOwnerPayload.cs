/*
 * Email template data about a non-compliant site. It has audit and overdue pending-action counts,
 * the tenant name, and per-violation details and links. Unlike the sharing payload, it has no
 * Expiration or auto-remediation flag.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.EmailTemplatePayloads
{
    [DataContract]
    [Serializable]
    public class SiteNonCompliantOwnerPayload
    {
        [Required]
        [DataMember]
        public string FirstName { get; set; }

        [Required]
        [DataMember]
        public string TenantName { get; set; }

        /// <summary>
        /// PendingActionsInAuditCount, PendingActionsOverdueCount and PendingActionsCount are
        /// separate ints, and nothing here derives one from another. Required can't fail on any of
        /// them, since ints are never null.
        /// </summary>
        [Required]
        [DataMember]
        public int PendingActionsInAuditCount { get; set; }

        [Required]
        [DataMember]
        public int PendingActionsOverdueCount { get; set; }

        [DataMember]
        public string UserGroupName { get; set; }

        [DataMember]
        public string SiteDisplayName { get; set; }

        [DataMember]
        public string ItemDisplayName { get; set; }

        [DataMember]
        public string StoredInSiteName { get; set; }

        /// <summary>
        /// On a string, Required rejects null, empty and whitespace-only values by default.
        /// </summary>
        [Required]
        [DataMember] 
        public string UserEmail { get; set; }

        [DataMember]
        public string GroupDisplayName { get; set; }

        [Required]
        [DataMember]
        public int PendingActionsCount { get; set; }

        /// <summary>
        /// Nullable and not Required, so null is accepted.
        /// </summary>
        [DataMember]
        public PermissionLevel? PermissionLevel { get; set; }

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
