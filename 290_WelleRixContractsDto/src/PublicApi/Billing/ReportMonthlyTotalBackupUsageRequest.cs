/*
 * Asks for one MSP's total backup usage in a single month, given by Month and Year, with all three
 * values marked Required for validation.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PublicApi.Common;
using System.ComponentModel.DataAnnotations;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class ReportMonthlyTotalBackupUsageRequest
    {
        [Required]
        [DataMember]
        public string MspId { get; set; }
        [Required]
        [DataMember]
        public int Month { get; set; }
        [Required]
        [DataMember]
        public int Year { get; set; }
    }
}
