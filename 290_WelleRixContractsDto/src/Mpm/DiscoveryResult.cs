/*
 * Carries the outcome of one discovery run for a tenant and customer, and only the three members
 * marked DataMember are written by DataContractSerializer.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Mpm.Violations;

namespace WelleRix.Contracts.Dto.Mpm
{
    [Serializable]
    [DataContract]
    public class DiscoveryResult
    {
        [DataMember]
        public string TenantId { get; set; }
        [DataMember]
        public string CustomerId { get; set; }
        [Required]
        [DataMember] 
        public bool Successful { get; set; }
    }
}
