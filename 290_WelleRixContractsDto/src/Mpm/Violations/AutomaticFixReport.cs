/*
 * Reports automatic fixes by site owner. To the customer and tenant ids inherited from
 * BaseViolationReport it adds a Required list of owner entries, each naming the owner and,
 * optionally, the sites fixed for them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class AutomaticFixReport : BaseViolationReport
    {
        [DataMember]
        [Required]
        public List<AutomaticFixOwnerReport> AutomaticFixOwnerReports { get; set; }
    }

    [Serializable]
    [DataContract]
    public class AutomaticFixOwnerReport
    {
        [DataMember]
        [Required]
        public DirectoryObject SiteOwner { get; set; }
        [DataMember]
        public List<SiteViolationFixed> SitesSummary { get; set; }
    }
}
