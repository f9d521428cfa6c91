/*
 * Reports, by site owner, the sites needing a full audit. Each owner entry carries the owner, a
 * count of violated sites and a list of AuditReport, with each AuditReport grouping sites under
 * one policy.
 */
using WelleRix.Contracts.Dto.Mpm.Policy;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class FullAuditRequiredReport : BaseViolationReport
    {
        [DataMember]
        [Required]
        public List<FullAuditRequiredOwnerReport> FullAuditRequiredReports { get; set; }
    }

    [Serializable]
    [DataContract]
    public class FullAuditRequiredOwnerReport
    {
        [DataMember]
        [Required]
        public DirectoryObject SiteOwner { get; set; }
        /// <summary>
        /// ViolatedSitesCount is stored rather than computed from AuditReports, so it has to be set
        /// to match.
        /// </summary>
        [DataMember]
        public int ViolatedSitesCount { get; set; }
        [DataMember]
        public List<AuditReport> AuditReports { get; set; }
    }
}
