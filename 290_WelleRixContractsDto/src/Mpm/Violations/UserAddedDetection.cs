/*
 * Report of a detection at one site, naming its owners, a CISO contact, the group and user
 * involved, the violation type and the item path.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class UserAddedDetection : BaseViolationReport
    {
        [Required]
        [DataMember]
        public SiteDetails SiteDetails { get; set; }
        [DataMember]
        public List<SiteOwnerDetails> SiteOwners { get; set; }
        [DataMember]
        public CISODetails CISODetails { get; set; }
        [DataMember]
        public GroupDetails GroupDetails { get; set; }
        [DataMember]
        public UserDetails UserDetails { get; set; }
        /// <summary>
        /// Not Required; an unset enum serializes as its default value.
        /// </summary>
        [DataMember]
        public ViolationType Type { get; set; }
        [DataMember]
        public List<string> ItemPath { get; set; }
    }
}
