/*
 * Lists the customer ids for a report. Required rejects only a null list, not an empty one.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[Serializable]
[DataContract]
public class OperationalReportFilter
{
    [DataMember]
    [Required]
    public List<string> CustomerIds { get; set; } = default!;
}
