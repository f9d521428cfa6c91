namespace WelleRix.Contracts.Dto.CustomerInfrastructure
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Runtime.Serialization;
    using WelleRix.Contracts.Dto.Enums.Common;

    /// <summary>
    /// Request to move a customer to another service provider. The entity ids are Required, and the
    /// Vellarel ids are nullable and may be absent.
    /// </summary>
    [DataContract]
    public class CustomerRelocationBrief
    {
        [DataMember]
        [Required]
        public string CustomerEntityId { get; set; }

        [DataMember]
        public long? VellarelCustomerId { get; set; }

        [DataMember]
        [Required]
        public string TargetMspEntityId { get; set; }

        /// <summary>
        /// Null when the target provider has no Vellarel id.
        /// </summary>
        [DataMember]
        public long? VellarelTargetMspId { get; set; }
        [DataMember]
        public string PlatformRegionId { get; set; }
    }

    /// <summary>
    /// Adds the subscriptions the provider holds. The list starts empty, never null, so callers can
    /// add to it without creating it first.
    /// </summary>
    public class RemoteCustomerRelocationMetadataBrief : CustomerRelocationBrief
    {
        public List<SubscriptionService> ActiveMspEntitySubscriptions { get; set; } = new List<SubscriptionService>();
    }
}
