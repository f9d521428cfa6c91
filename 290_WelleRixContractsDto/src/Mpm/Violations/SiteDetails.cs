/*
 * Identifies a site by id, type and name.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class SiteDetails
    {
        [Required][DataMember]
        public string SiteId { get; set; }
        /// <summary>
        /// An enum is a value type, so [Required] here is met by any value, including the default.
        /// </summary>
        [Required][DataMember]
        public SiteType SiteType { get; set; }
        [Required][DataMember]
        public string SiteName { get; set; }
    }
}
