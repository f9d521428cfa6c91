/*
 * Report carrying per-owner non-compliance entries under the property name SharingActivityReports,
 * plus the members of BaseViolationReport.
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
    public class SiteNonCompliantReport : BaseViolationReport
    {
        /// <summary>
        /// The wire name follows this property name.
        /// </summary>
        [DataMember][Required]
        public List<SiteNonCompliantOwnerReport> SharingActivityReports { get; set; }
    }
    
}
