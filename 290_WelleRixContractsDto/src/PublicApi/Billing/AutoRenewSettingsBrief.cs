/*
 * Names the entity and subscription service that an auto-renew settings request concerns, by
 * entity id, type code and service, with no renewal flag of its own.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class AutoRenewSettingsBrief
    {
        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public SubscriptionService ServiceType { get; set; }

        [DataMember]
        public string EntityTypeCode { get; set; }
    }
}
