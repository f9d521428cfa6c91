/*
 * Records that a violation of a given type at a site and path was fixed, and when.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class SiteViolationFixed
    {
        [DataMember]
        public string SiteDisplayName { get; set; }
        [DataMember]
        public string SiteId { get; set; }
        [DataMember]
        public string Path { get; set; }
        [DataMember]
        public ViolationType Type { get; set; }
        /// <summary>
        /// Keeps its offset, so the stored instant is unambiguous across time zones.
        /// </summary>
        [DataMember]
        public DateTimeOffset FixedDate { get; set; }
    }
}
