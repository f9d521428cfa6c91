/*
 * Pairs a site with a flag saying whether more than one user required its full audit.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class SiteFullAuditRequiredDetails
    {
        [Required][DataMember]
        public SiteDetails SiteDetails { get; set; }
        [Required][DataMember]
        public bool FullAuditRequiredByMultipleUsers { get; set; }
    }   
}
