/*
 * Pairs an MSP's EntityDetails with a list of its customers' EntityDetails. Both are marked
 * Required, which rejects a null Customers list but accepts an empty one.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Api;

namespace WelleRix.Contracts.Dto.PhysicalServerApi
{
    [DataContract]
    public class PhysicalServerMspDetails
    {
        [DataMember]
        [Required]
        public EntityDetails MspDetails { get; set; }

        [DataMember]
        [Required]
        public List<EntityDetails> Customers { get; set; }
    }
}
