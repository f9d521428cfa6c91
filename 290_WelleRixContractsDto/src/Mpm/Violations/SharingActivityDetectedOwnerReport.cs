/*
 * Describes one detected sharing activity for a site owner: the user or group and item involved,
 * the site storing it, the pending-action count, expiry, violation type, and links for approving,
 * removing or reviewing.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class SharingActivityDetectedOwnerReport
    {
        /// <summary>
        /// Only a DataAnnotations validator enforces this; serialization accepts null.
        /// </summary>
        [DataMember][Required]
        public DirectoryObject SiteOwner { get; set; }
        [DataMember]
        public string UserGroupName { get; set; }
        [DataMember]
        public string SiteDisplayName { get; set; }
        [DataMember]
        public string ItemDisplayName { get; set; }
        [DataMember]
        public string StoredInSiteName { get; set; }
        [DataMember]
        public string UserEmail { get; set; }
        [DataMember]
        public string GroupDisplayName { get; set; }
        /// <summary>
        /// [Required] on value types such as this int or the bools below passes at any value,
        /// including zero or false, since it only rejects null.
        /// </summary>
        [DataMember][Required]
        public int PendingActionsCount { get; set; }
        /// <summary>
        /// Null leaves the permission level unset.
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
