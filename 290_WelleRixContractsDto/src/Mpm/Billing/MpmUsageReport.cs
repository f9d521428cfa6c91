/*
 * Monthly usage report for one tenant that lists its billable objects, with data-annotation rules
 * on the list, the tenant and the first-time flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace WelleRix.Contracts.Dto.Mpm.Billing
{
    [DataContract]
    [System.Serializable]
    public class MpmUsageReport
    {
        /// <summary>
        /// Required only rejects null, so an empty list still validates.
        /// </summary>
        [DataMember]
        [Required]
        public List<MpmBillableObject> BillableObject { get; set; }

        /// <summary>
        /// On a string, Required also rejects empty or whitespace-only values by default.
        /// </summary>
        [DataMember]
        [Required]
        public string TenantId { get; set; }

        /// <summary>
        /// Month and Year are plain ints with no range check, so a month of 13 passes.
        /// </summary>
        [DataMember]
        public int Month { get; set; }

        [DataMember]
        public int Year { get; set; }

        [DataMember]
        [Required]
        public bool FirstTimeReportingTenant { get; set; }
    }
}
