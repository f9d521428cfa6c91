/*
 * Report of sites that became non-compliant under one policy, with a count and a summary per site.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class StateChangeToNonCompliantReport : BaseViolationReport
    {
        [DataMember][Required]
        public string PolicyId { get; set; }
        /// <summary>
        /// Set on its own; it need not match the list length.
        /// </summary>
        [DataMember]
        public int ViolatedSitesCount { get; set; }
        [Required][DataMember]
        public List<NonCompliantSiteSummary> NonCompliantSites { get; set; }
    }
}
