/*
 * Filters a usage report by months to return, customer ids and the cloud products to report on.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class UsageReportFilter
    {
        [DataMember]
        [Required]
        public int MonthsToReturn { get; set; }
        [DataMember]
        [Required]
        public List<string> CustomerIds { get; set; }
        /// <summary>
        /// Required, so validation rejects a null list, though an empty list still passes.
        /// </summary>
        [DataMember]
        [Required]
        public List<CloudApp> ReportOnProducts { get; set; }
    }
}
