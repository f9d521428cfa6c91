/*
 * Report listing, per site owner, a list of non-compliant site summaries, together with the
 * members inherited from BaseViolationReport.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class SitesNonCompliantOwnerReport : BaseViolationReport
    {
        [DataMember][Required]
        public List<SiteNonCompliantOwner> SitesNonCompliantOwnerReports { get; set; }
    }
    
}
