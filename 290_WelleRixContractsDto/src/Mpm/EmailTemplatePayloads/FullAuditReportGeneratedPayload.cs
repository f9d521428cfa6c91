/*
 * Email template data for a full audit report on one tenant: the recipient and tenant names, the
 * violated-site count, a link and a list of AuditReportPayload entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.EmailTemplatePayloads
{
    [DataContract]
    [System.Serializable]
    public class FullAuditReportGeneratedPayload
    {
        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string TenantName { get; set; }

        [DataMember]
        public int ViolatedSitesCount { get; set; }

        [DataMember]
        public string Link { get; set; }

        [DataMember]
        public List<AuditReportPayload> AuditReports { get; set; }
    }
}
