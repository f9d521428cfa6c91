/*
 * Email template data that lists sites without a default policy, split into sites, team sites and
 * OneDrives, with a count and a link.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.EmailTemplatePayloads
{
    [DataContract]
    [System.Serializable]
    public class NoDefaultPolicySitesReportPayload
    {
        [Required]
        [DataMember]
        public string FirstName { get; set; }

        /// <summary>
        /// Set on its own, and nothing ties it to the lengths of the three lists.
        /// </summary>
        [DataMember]
        public int NewSitesCount { get; set; }

        [DataMember]
        public List<string> Sites { get; set; }

        [DataMember]
        public List<string> TeamSites { get; set; }

        [DataMember]
        public List<string> OneDrives { get; set; }

        [DataMember]
        public string Link { get; set; }
    }
}
