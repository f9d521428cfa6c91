/*
 * Carries renewal details for an entity: limit, expiry date, service and tier. It is also the base
 * of the upgrade request, so members added here reach both.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[DataContract]
public class EmailRequestSubscriptionRenewed
{
    [DataMember]
    [Required]
    public string EntityId { get; set; } = default!;

    /// <summary>
    /// Required checks only for null, so a limit of 0 still passes validation.
    /// </summary>
    [DataMember]
    [Required]
    public int SubscriptionLimit { get; set; } = default!;

    [DataMember]
    [Required]
    public DateTime SubscriptionExpiryDate { get; set; } = default!;

    [DataMember]
    [Required]
    public SubscriptionService ServiceType { get; set; } = default!;

    [DataMember]
    public SubscriptionTier SubscriptionTier { get; set; }
}
