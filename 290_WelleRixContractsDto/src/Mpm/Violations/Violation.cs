/*
 * One violation record: its id, the policy and site it belongs to, its type, category, state and
 * compliance state, when it was created, whether it can be fixed and whether auto-remediation is
 * set, plus an optional audit window and access count.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class Violation
    {
        [DataMember]
        public long Id { get; set; }
        [DataMember]
        public string PolicyId { get; set; }
        [DataMember]
        public string PolicyName { get; set; }
        [DataMember]
        public string SiteId { get; set; }
        [DataMember]
        public string SiteName { get; set; }
        [DataMember]
        public string SiteUrl { get; set; }
        [DataMember]
        public SiteType SiteType { get; set; }
        [DataMember]
        public bool CanFix { get; set; }
        [DataMember]
        public ViolationType Type { get; set; }
        [DataMember]
        public DateTimeOffset CreatedOn { get; set; }
        [DataMember]
        public ViolationState State { get; set; }
        [DataMember]
        public ViolationComplianceState ComplianceState { get; set; }
        [DataMember]
        public ViolationCategory Category { get; set; }
        /// <summary>
        /// Null means no audit window is given; as an int? it stays distinct from zero.
        /// </summary>
        [DataMember]
        public int? AuditWithin { get; set; }
        [DataMember]
        public bool AutoRemediationSet { get; set; }
        /// <summary>
        /// Nullable too, so null and zero remain different values.
        /// </summary>
        [DataMember]
        public long? AccessCounts { get; set; }
    }
}
