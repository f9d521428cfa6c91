/*
 * Common fields for every alert payload that derives from this class. They cover customer, tenant,
 * agent and host names, the host's external identifier, start, end and trigger times, the time
 * zone, the consumer type and the language.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.AgentApi.Connector;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertPayloadBase
    {
        [DataMember]
        public string CustomerEntityDisplayName { get; set; }

        [DataMember]
        public string TenantFriendlyName { get; set; }

        [DataMember]
        public string AgentFriendlyName { get; set; }
        
        [DataMember]
        public string HostFriendlyName { get; set; }
        
        [DataMember]
        public HostExternalIdentifier HostExternalIdentifier { get; set; }

        /// <summary>
        /// Times are strings rather than DateTime, and the zone is given separately in
        /// TimeZoneInfo.
        /// </summary>
        [DataMember]
        public string TriggerTime { get; set; }

        [DataMember]
        public string TimeStarted { get; set; }

        [DataMember]
        public string TimeEnded { get; set; }

        [DataMember]
        public string TimeZoneInfo { get; set; }

        /// <summary>
        /// This field is nullable, so it stays null when it is never set.
        /// </summary>
        [DataMember] 
        public ConsumerType? ConsumerType { get; set; }

        [DataMember]
        public string LanguageId { get; set; }
    }
}
