/*
 * Holds the customer and tenant ids shared by the violation reports; DataContractSerializer writes
 * these base members before a derived class's own members.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class BaseViolationReport
    {
        [Required]
        [DataMember]
        public string CustomerId { get; set; }
        [Required]
        [DataMember]
        public string TenantId { get; set; }
    }
}
