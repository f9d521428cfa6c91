/*
 * Gathers what is reported about one non-compliant site: its identity, owners, a CISO contact,
 * site and group violations, and drive-item violations as counts and as collections.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class NonCompliantSiteDetails
    {
        [Required][DataMember]
        public SiteDetails SiteDetails { get; set; }
        [DataMember]
        public List<SiteOwnerDetails> SiteOwnerDetails { get; set; }
        [DataMember]
        public CISODetails CISODetails { get; set; }
        [DataMember]
        public List<SiteViolation> SiteViolations { get; set; }
        [DataMember]
        public List<GroupViolation> GroupViolations { get; set; }
        /// <summary>
        /// Despite the name, this holds counts per category and type; the collections list below
        /// carries the other form.
        /// </summary>
        [DataMember]
        public List<PermissionViolationCount> DriveItemViolations { get; set; }
        [DataMember]
        public List<DriveItemViolationCollection> DriveItemViolationCollections { get; set; }
    }
}
