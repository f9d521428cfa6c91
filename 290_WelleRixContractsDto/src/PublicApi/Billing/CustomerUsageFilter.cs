/*
 * Extends the base usage filter with paging and sorting options carried in one request.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[Serializable]
[DataContract]
public class CustomerUsageFilter : UsageFilter
{
    [DataMember]
    [Required]
    public int Offset { get; set; }

    [DataMember]
    [Required]
    public int Limit { get; set; }

    [DataMember]
    public string SortField { get; set; } = default!;

    /// <summary>
    /// Has three states: true, false, or null when no direction is given.
    /// </summary>
    [DataMember]
    public bool? SortAscending { get; set; } = default!;
}
