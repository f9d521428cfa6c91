/*
 * Report wrapping a list of per-site violation detections with the members inherited from
 * BaseViolationReport.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class ViolationDetectionReport : BaseViolationReport
    {
        [DataMember][Required]
        public List<ViolationDetection> Violations { get; set; }
    }
}
