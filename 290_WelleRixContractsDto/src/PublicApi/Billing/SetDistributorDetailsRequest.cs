/*
 * Sets distributor details for one entity and one subscription service, and records whether that
 * entity is under distribution.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class SetDistributorDetailsRequest
    {       
        [Required]
        [DataMember]
        public string EntityId { get; set; }
        [Required]
        [DataMember]
        public bool IsDistribution { get; set; }
        /// <summary>
        /// DistributorRef and DistributorName carry no Required attribute, so validation accepts
        /// them as null, for example when IsDistribution is false.
        /// </summary>
        [DataMember]
        public string DistributorRef { get; set; }
        [DataMember]
        public string DistributorName { get; set; }
        [Required]
        [DataMember]
        public SubscriptionService ServiceType { get; set; }
    }
}
