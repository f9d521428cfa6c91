/*
 * Records a violation about a group membership on top of the Violation base: the group, the member
 * concerned and whether that member is an owner.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class GroupViolation : Violation
    {
        [DataMember]
        public DirectoryObject Group { get; set; }
        [DataMember]
        public DirectoryObject Member { get; set; }
        [DataMember]
        public bool IsOwner { get; set; }
    }
}
