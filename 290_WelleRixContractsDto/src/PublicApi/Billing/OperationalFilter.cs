/*
 * Selects a month range using separate month and year numbers, plus a list of ids.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[Serializable]
[DataContract]
public class OperationalFilter
{
    /// <summary>
    /// No range check is made, so month values outside 1 to 12 are not rejected here.
    /// </summary>
    [DataMember]
    [Required]
    public int StartMonth { get; set; }

    [DataMember]
    [Required]
    public int StartYear { get; set; }

    [DataMember]
    [Required]
    public int EndMonth { get; set; }

    [DataMember]
    [Required]
    public int EndYear { get; set; }

    /// <summary>
    /// Optional, and starts null.
    /// </summary>
    [DataMember]
    public List<string> Ids { get; set; } = default!;
}
