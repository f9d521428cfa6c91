/*
 * Describes one permission on a site: who was granted it, a group carrying access and a member of
 * that group, plus role and permission level.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class SitePermissionDetails
    {
        [DataMember]
        public DirectoryObject Grantee { get; set; }
        [DataMember]
        public DirectoryObject GroupWithAccess { get; set; }
        [DataMember]
        public DirectoryObject GroupWithAccessMember { get; set; }
        [DataMember]
        public string Role { get; set; }
        /// <summary>
        /// Null leaves the level unset.
        /// </summary>
        [DataMember]
        public PermissionLevel? PermissionLevel { get; set; }
    }
}
