/*
 * Report listing sites by kind (general sites, team sites and OneDrives) along with a count of new
 * sites.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class NoDefaultPolicySitesReport : BaseViolationReport
    {
        /// <summary>
        /// Nothing here ties this count to the list lengths; it is set independently.
        /// </summary>
        [DataMember]
        public int NewSitesCount { get; set; }
        [DataMember]
        public List<string> Sites { get; set; }
        [DataMember]
        public List<string> TeamSites { get; set; }
        [DataMember]
        public List<string> OneDrives { get; set; }
    }
}
