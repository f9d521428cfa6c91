/*
 * A Violation plus extra detail, which can be any subtype listed as known on ViolationDetail.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class SiteViolation : Violation
    {
        [DataMember]
        public ViolationDetail AdditionalData { get; set; }
    }
}
