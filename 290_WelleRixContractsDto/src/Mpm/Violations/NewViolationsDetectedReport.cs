/*
 * Wraps a list of per-owner new-violation entries together with the members inherited from
 * BaseViolationReport.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class NewViolationsDetectedReport : BaseViolationReport
    {
        /// <summary>
        /// DataContractSerializer writes the inherited members before this list.
        /// </summary>
        [DataMember][Required]
        public List<NewViolationDetectedOwnerReport> NewViolationsReports { get; set; }
    }
    
}
