/*
 * Names a group and lists its owners; both members are Required, and RequiredAttribute accepts an
 * empty owner list because it only rejects null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class GroupDetails
    {
        [Required]
        [DataMember]
        public string Name { get; set; }
        [Required]
        [DataMember]
        public List<GroupOwnerDetails> GroupOwnerDetails { get; set; }
    }
}
