/*
 * Carries two limits for one service subscription of an entity. Required on the int members cannot
 * reject 0; only the id string is checked for null or empty.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[DataContract]
public class ExternalSubscriptionLimitsBrief
{
    [DataMember]
    [Required]
    public string EntityId { get; set; } = default!;

    [DataMember]
    [Required]
    public SubscriptionService ServiceType { get; set; }

    [DataMember]
    [Required]
    public int Limit { get; set; }

    [DataMember]
    [Required]
    public int SharePointLimit { get; set; }
}
