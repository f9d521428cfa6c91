/*
 * Reports actions performed for a tenant, mapping long keys to the requested action and recording
 * when they were performed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class PerformedActionsUpdate
    {
        [Required]
        [DataMember]
        public string TenantId { get; set; }
        [DataMember]
        public string CustomerId { get; set; }
        /// <summary>
        /// A dictionary holds at most one action per key.
        /// </summary>
        [DataMember]
        public Dictionary<long, RequestedAction> ActionsMap { get; set; }
        [DataMember]
        public DateTimeOffset ActionedOn { get; set; }
    }
}
