/*
 * Serializable email-template data summarizing one site: its display name, its type, two violation
 * counts, a non-compliance flag and an expiration.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.EmailTemplatePayloads
{
    [Serializable]
    [DataContract]
    public class SiteComplianceSummaryPayload
    {
        [DataMember]
        public string SiteDisplayName { get; set; }

        [DataMember]
        public string SiteType { get; set; }

        [DataMember]
        public int PropertyViolationCount { get; set; }

        [DataMember]
        public int ItemViolationCount { get; set; }

        [DataMember]
        public bool IsNonCompliant { get; set; }

        /// <summary>
        /// DateTimeOffset keeps the offset along with the expiration time.
        /// </summary>
        [DataMember]
        public DateTimeOffset Expiration { get; set; }
    }
}
