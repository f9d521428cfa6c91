/*
 * Summarises one job run for a notification. It records which tenant, customer and site the run
 * covered, how many results fell into success, warning and failure, and the job's result, job type
 * and item type. The compliance policy is attached without being marked Required. TenantId and the
 * three enum members carry Required, which only takes effect when DataAnnotations validation is
 * run.
 */
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Mpm.Policy;

namespace WelleRix.Contracts.Dto.Mpm
{
    [Serializable]
    [DataContract]
    public class NotificationBrief
    {
        [Required]
        [DataMember]
        public string TenantId { get; set; }
        [DataMember]
        public string CustomerId { get; set; }
        [DataMember]
        public string SiteId { get; set; }
        /// <summary>
        /// The three counts are independent ints; nothing here ties them to JobResult or checks
        /// that they are non-negative.
        /// </summary>
        [DataMember]
        public int SuccessCount { get; set; }
        [DataMember]
        public int WarningCount { get; set; }
        [DataMember]
        public int FailureCount { get; set; }
        [DataMember]
        public CompliancePolicy CompliancePolicy { get; set; }
        [Required]
        [DataMember]
        public MpmJobResult JobResult { get; set; }
        [Required]
        [DataMember]
        public MpmJobType JobType { get; set; }
        [Required]
        [DataMember]
        public MpmItemType ItemType { get; set; }
    }
}
