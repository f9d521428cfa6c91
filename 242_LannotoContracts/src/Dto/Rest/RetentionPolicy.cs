/*
 * Retention rule holding an id, a day count, primary, default, immutable and deletable flags, four
 * integer GFS settings, and a list of virtual machine references.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto.Rest
{
    [DataContract]
    public class RetentionPolicy
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public int RetentionDays { get; set; }
        [DataMember]
        public bool IsPrimary { get; set; }
        [DataMember]
        public int GfsArchivalPolicy { get; set; }
        [DataMember]
        public int GfsArchiveWeekly { get; set; }
        [DataMember]
        public int GfsArchiveMonthly { get; set; }
        [DataMember]
        public int GfsArchiveYearly { get; set; }
        [DataMember]
        public bool CanDelete { get; set; }
        [DataMember]
        public bool IsDefault { get; set; }
        [DataMember]
        public bool IsImmutable { get; set; }
        /// <summary>
        /// Unlike the other members, this is a field with an initializer, so a newly constructed
        /// policy starts with an empty list rather than null.
        /// </summary>
        [DataMember]
        public List<string> LannotoVirtualMachineRefs = new List<string>();
    }
}
