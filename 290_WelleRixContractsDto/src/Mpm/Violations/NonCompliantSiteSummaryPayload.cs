/*
 * Email-ready form of a non-compliant site summary, with the site type as text and the expiry as a
 * DateTimeOffset.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class NonCompliantSiteSummaryPayload
    {
        [DataMember][Required]
        public string SiteDisplayName { get; set; }
        [DataMember]
        public string SiteType { get; set; }
        [DataMember]
        public DateTimeOffset Expiration { get; set; }
    }
}
