/*
 * Counts the violations of one category and type.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class PermissionViolationCount
    {
        [Required][DataMember]
        public ViolationCategory Category { get; set; }
        /// <summary>
        /// With no Name on DataMember, the wire name is the lowercase "type", so renaming the
        /// property changes the contract.
        /// </summary>
        [Required][DataMember]
        public ViolationType type { get; set; }
        [Required][DataMember]
        public int Count { get; set; }
    }
}
