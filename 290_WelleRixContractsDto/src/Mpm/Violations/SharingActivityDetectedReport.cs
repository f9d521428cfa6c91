/*
 * Report wrapping a list of per-owner sharing-activity entries with the members inherited from
 * BaseViolationReport.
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
    public class SharingActivityDetectedReport : BaseViolationReport
    {
        /// <summary>
        /// An empty list passes [Required]; only null fails it.
        /// </summary>
        [DataMember][Required]
        public List<SharingActivityDetectedOwnerReport> SharingActivityReports { get; set; }
    }
    
}
