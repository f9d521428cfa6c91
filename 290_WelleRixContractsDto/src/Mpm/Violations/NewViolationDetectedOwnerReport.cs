/*
 * Describes one newly detected violation for a site owner: the site, the user or group involved,
 * the pending-action count, expiry, violation type, and links for approving, removing or
 * reviewing.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class NewViolationDetectedOwnerReport
    {
        /// <summary>
        /// [Required] is enforced only by a DataAnnotations validator; serialization itself accepts
        /// a null owner.
        /// </summary>
        [DataMember][Required]
        public DirectoryObject SiteOwner { get; set; }
        [DataMember]
        public int ViolatedSitesCount { get; set; }
        [DataMember]
        public string UserGroupName { get; set; }
        [DataMember]
        public string SiteDisplayName { get; set; }
        [DataMember]
        public string SiteType { get; set; }
        [DataMember]
        public string ItemDisplayName { get; set; }
        [DataMember]
        public string UserEmail { get; set; }
        [DataMember]
        public string GroupDisplayName { get; set; }
        /// <summary>
        /// Because int is a value type, [Required] is met even at zero; the same holds for the bool
        /// and DateTimeOffset members marked Required.
        /// </summary>
        [DataMember][Required]
        public int PendingActionsCount { get; set; }
        /// <summary>
        /// Null means no level is set, which is distinct from every enum value.
        /// </summary>
        [DataMember]
        public PermissionLevel? PermissionLevel { get; set; }
        [DataMember][Required]
        public DateTimeOffset Expiration { get; set; }
        [DataMember][Required]
        public ViolationType ViolationType { get; set; }
        [DataMember]
        public string LinkToApprove { get; set; }
        [DataMember]
        public string LinkToRemove { get; set; }
        [DataMember][Required]
        public bool IsAutoRemediationOn { get; set; }
        [DataMember]
        public string LinkToReviewPendingActions { get; set; }
        [DataMember][Required]
        public string ViolationId { get; set; }
        [DataMember]
        public bool IsUser { get; set; }
        [DataMember]
        public bool IsOneDrive { get; set; }
        [DataMember]
        public string Role { get; set; }
    }
}
