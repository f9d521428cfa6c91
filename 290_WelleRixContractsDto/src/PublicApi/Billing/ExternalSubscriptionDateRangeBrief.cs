/*
 * Gives the start and end dates of one service subscription of an entity. Both dates are nullable,
 * and nothing here checks that the start comes before the end.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[DataContract]
public class ExternalSubscriptionDateRangeBrief
{
    [DataMember]
    [Required]
    public string EntityId { get; set; } = default!;

    [DataMember]
    [Required]
    public SubscriptionService ServiceType { get; set; }

    [DataMember]
    public DateTime? SubscriptionStartDate { get; set; }

    [DataMember]
    public DateTime? SubscriptionEndDate { get; set; }
}
