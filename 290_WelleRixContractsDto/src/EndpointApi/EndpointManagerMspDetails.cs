/*
 * Data contract carrying an endpoint manager's MspDetails, an IP address, a replacement flag and
 * an optional subscription status.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Api;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    [DataContract]
    public class EndpointManagerMspDetails
    {
        [DataMember]
        [Required]
        public EntityDetails MspDetails { get; set; }

        [DataMember]
        public string IpAddress { get; set; }

        /// <summary>
        /// Unlike the field of the same name on EndpointManagerInformation, this one is not marked
        /// obsolete.
        /// </summary>
        [DataMember]
        public bool ReplaceExistingEndpointManager { get; set; }

        [DataMember]
        public SubscriptionStatus? SubscriptionStatus { get; set; }
    }
}
