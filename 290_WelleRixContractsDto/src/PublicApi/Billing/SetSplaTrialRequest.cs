/*
 * Sets the SPLA trial end date for one entity and service, with optional service limits sent
 * alongside it.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class SetSplaTrialRequest
    {
        [Required]
        [DataMember]
        public string EntityId { get; set; }
        [Required]
        [DataMember]
        public DateTime TrialEndDate { get; set; }
        [Required]
        [DataMember]
        public SubscriptionService ServiceType { get; set; }
        /// <summary>
        /// Not marked Required and nullable, so validation accepts a request with any of the three
        /// limits missing.
        /// </summary>
        [DataMember]
        public int? ServiceLimit { get; set; }
        [DataMember]
        public int? SharePointServiceLimit { get; set; }
        [DataMember]
        public int? EndpointServiceLimit { get; set; }
    }
}
