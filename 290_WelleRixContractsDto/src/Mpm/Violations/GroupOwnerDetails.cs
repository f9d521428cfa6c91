/*
 * Holds one group owner's name and email as listed by GroupDetails; both are Required under
 * DataAnnotations validation.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class GroupOwnerDetails
    {
        [Required]
        [DataMember]
        public string Name { get; set; }
        [Required]
        [DataMember]
        public string Email { get; set; }
    }
}
