/*
 * Audit data for an account's EULA record: browser details, IP address, time zone and the
 * subscription service type it relates to.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Account
{
    [DataContract]
    public class AccountEulaAuditInfoBrief
    {
        [DataMember]
        public string BrowserDetails { get; set; }
        [DataMember]
        public string IpAddress { get; set; }
        [DataMember]
        public string TimeZone { get; set; }
        [DataMember]
        public SubscriptionService Type { get; set; }
    }
}
