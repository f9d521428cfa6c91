/*
 * Describes one compliance policy: its name and id, whether it is the default, its compliance
 * state and the date that compliance ends.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Policy
{
    [Serializable]
    [DataContract]
    public class CompliancePolicy
    {
        [DataMember]
        public string PolicyName { get; set; }
        [DataMember]
        public string PolicyId { get; set; }
        [DataMember]
        public bool IsDefault { get; set; }
        [DataMember]
        public ComplianceState ComplianceState { get; set; }
        [DataMember]
        public DateTimeOffset ComplianceEndDate { get; set; }
    }
}
