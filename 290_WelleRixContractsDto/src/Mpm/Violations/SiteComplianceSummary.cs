/*
 * Summarizes one site's compliance: its name and type, property and item violation counts, a
 * non-compliance flag, expiry and policy.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class SiteComplianceSummary
    {
        [DataMember][Required]
        public string SiteDisplayName { get; set; }
        [DataMember]
        public SiteType SiteType { get; set; }
        [DataMember]
        public int PropertyViolationCount { get; set; }
        [DataMember]
        public int ItemViolationCount { get; set; }
        /// <summary>
        /// Set independently of the two counts; nothing here derives it from them.
        /// </summary>
        [DataMember]
        public bool IsNonCompliant { get; set; }
        /// <summary>
        /// Kept as a long, matching NonCompliantSiteSummary.
        /// </summary>
        [DataMember]
        public long Expiration { get; set; }
        [DataMember]
        public string PolicyId { get; set; }
        [DataMember]
        public string PolicyDisplayName { get; set; }
    }
}
