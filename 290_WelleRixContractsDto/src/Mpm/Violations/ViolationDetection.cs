/*
 * Detection results for one site under a named policy: a grace period, the site-level violations
 * and per-category drive-item violation counts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class ViolationDetection
    {
        [Required][DataMember]
        public SiteDetails SiteDetails { get; set; }
        [Required][DataMember]
        public string PolicyName { get; set; }
        /// <summary>
        /// An int, so [Required] passes at zero; no unit is stated here.
        /// </summary>
        [Required][DataMember]
        public int GracePeriod { get; set; }
        [Required][DataMember]
        public List<SiteViolation> SiteViolations { get; set; }
        [Required][DataMember]
        public List<PermissionViolationCount> DriveItemViolations { get; set; }
    }   
}
