/*
 * Email template data that summarizes automatic fixes: totals for violations, sites and files, a
 * Teams flag, a per-site list of fixes and a link.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.EmailTemplatePayloads
{
    [DataContract]
    [System.Serializable]
    public class AutomaticFixReportGeneratedPayload
    {
        [DataMember]
        public string FirstName { get; set; }

        /// <summary>
        /// These totals are set apart from SitesSummary. Nothing here keeps them equal to what the
        /// list holds.
        /// </summary>
        [DataMember]
        public int ViolationCount { get; set; }

        [DataMember]
        public int SiteCount { get; set; }

        [DataMember]
        public int FileCount { get; set; }

        [DataMember]
        public bool ContainsTeamsViolationAutoFix { get; set; }
        
        [DataMember]
        public List<SiteViolationFixedSummaryPayload> SitesSummary { get; set; }

        [DataMember]
        public string Link { get; set; }
    }
}
