/*
 * Email template data for violations detected on one site under one policy. Site-level and
 * drive-item-level violations are kept as separate string-to-string maps.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.EmailTemplatePayloads
{
    [DataContract]
    [System.Serializable]
    public class DetectedViolationsReportGeneratedPayload
    {
        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string SiteType { get; set; }

        [DataMember]
        public string SiteName { get; set; }

        [DataMember]
        public string PolicyName { get; set; }

        /// <summary>
        /// A bare int, and nothing here fixes its unit.
        /// </summary>
        [DataMember]
        public int GracePeriod { get; set; }

        [DataMember]
        public string Link { get; set; }

        /// <summary>
        /// Dictionary keys are unique, so each key appears at most once per map.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> SiteViolations { get; set; }

        [DataMember]
        public Dictionary<string, string> DriveItemViolations { get; set; }
    }
}
