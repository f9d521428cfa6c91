/*
 * Email template data for a change to non-compliance: tenant and policy names, a violated-site
 * count, per-site summaries, and a link plus a knowledge-base link.
 */
using WelleRix.Contracts.Dto.Mpm.Violations;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.EmailTemplatePayloads
{
    [DataContract]
    [System.Serializable]
    public class StateChangeToNonCompliantPayload
    {
        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string TenantName { get; set; }

        [DataMember]
        public string PolicyName { get; set; }

        /// <summary>
        /// Set apart from NonCompliantSitesSummary, so the count and the list's length can
        /// disagree.
        /// </summary>
        [DataMember]
        public int ViolatedSitesCount { get; set; }

        [DataMember]
        public List<NonCompliantSiteSummaryPayload> NonCompliantSitesSummary { get; set; }

        [DataMember]
        public string Link { get; set; }

        [DataMember]
        public string LinkToKB { get; set; }
    }
}
