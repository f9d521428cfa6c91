/*
 * Names a CISODetails contact by Name and Smtp, both marked Required, which only takes effect
 * under DataAnnotations validation.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class CISODetails
    {
        [Required]
        [DataMember]
        public string Name { get; set; }
        [Required]
        [DataMember]
        public string Smtp { get; set; }
    }
}
