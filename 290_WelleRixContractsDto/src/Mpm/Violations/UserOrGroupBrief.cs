/*
 * Brief description of a directory user or group: id, display name, mail, type, login name,
 * description, and lists of owners and members.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class UserOrGroupBrief
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public string Mail { get; set; }
        [DataMember]
        public DirectoryObjectType Type { get; set; }
        [DataMember]
        public string LoginName { get; set; }
        [DataMember]
        public string Description { get; set; }
        /// <summary>
        /// These lists may be null as well as empty; nothing here initializes them.
        /// </summary>
        [DataMember]
        public List<DirectoryObject> Owners { get; set; }
        [DataMember]
        public List<DirectoryObject> Members { get; set; }
    }
}
