/*
 * Groups the non-compliant site summaries for one site owner, with a count of violated sites.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class SiteNonCompliantOwner
    {
        [DataMember][Required]
        public DirectoryObject SiteOwner { get; set; }
        /// <summary>
        /// Set separately; it need not equal NonCompliantSites.Count.
        /// </summary>
        [DataMember]
        public int ViolatedSitesCount { get; set; }
        [Required][DataMember]
        public List<NonCompliantSiteSummary> NonCompliantSites { get; set; }
    }
}
