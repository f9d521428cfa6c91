/*
 * Short summary of one non-compliant site with its display name, type, expiry and governing
 * policy.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class NonCompliantSiteSummary
    {
        [DataMember][Required]
        public string SiteDisplayName { get; set; }
        [DataMember]
        public SiteType SiteType { get; set; }
        /// <summary>
        /// A long here but a DateTimeOffset in NonCompliantSiteSummaryPayload, so copying between
        /// them needs a conversion.
        /// </summary>
        [DataMember]
        public long Expiration { get; set; }
        [DataMember]
        public string PolicyId { get; set; }
        [DataMember]
        public string PolicyDisplayName { get; set; }
    }
}
