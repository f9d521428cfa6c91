/*
 * Describes one permission violation on a drive item. The Shared region identifies the drive, the
 * item, the directory object and the role involved. The second region holds details that depend on
 * the violation kind, and its comments map each member to that kind. All members are DataMember,
 * so each one is serialized whether or not its kind applies.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class DriveItemViolation : Violation
    {
        #region Shared

        [DataMember]
        public string DriveId { get; set; }
        [DataMember]
        public string DriveItemId { get; set; }
        /// <summary>
        /// PermissionRoleProxyId is a plain int, so an unset value is serialized as 0 instead of
        /// being left out.
        /// </summary>
        [DataMember]
        public int PermissionRoleProxyId { get; set; }
        [DataMember]
        public string DirectoryId { get; set; }
        [DataMember]
        public string DirectoryObjectId { get; set; }
        [DataMember]
        public string Role { get; set; }
        [DataMember]
        public string DirectoryObjectMail { get; set; }
        [DataMember]
        public DirectoryObjectType DirectoryObjectType { get; set; }
        /// <summary>
        /// DriveItemPath, DriveItemUrl and DriveItemName are independent strings; nothing here
        /// derives one from another.
        /// </summary>
        [DataMember]
        public string DriveItemPath { get; set; }
        [DataMember]
        public string DriveItemUrl { get; set; }
        [DataMember]
        public string DriveItemName { get; set; }

        #endregion

        #region Violation specific details for DriveItemViolation

        //Violation data of DirectoryType
        [DataMember]
        public DirectoryObject Grantee { get; set; }

        //Violation data of GroupMemberDirect And GroupMemberNested
        [DataMember]
        public DirectoryObject GroupWithAccess { get; set; }
        /// <summary>
        /// Filled alongside GroupWithAccess for the same group-member violation kinds.
        /// </summary>
        [DataMember]
        public DirectoryObject GroupWithAccessMember { get; set; }

        //Violation data of PermissionLevel
        [DataMember]
        public PermissionLevel? PermissionLevel { get; set; }

        /// <summary>
        /// IsFolder defaults to false, so a violation on a folder has to set it explicitly.
        /// </summary>
        [DataMember]
        public bool IsFolder { get; set; }

        #endregion
    }
}
