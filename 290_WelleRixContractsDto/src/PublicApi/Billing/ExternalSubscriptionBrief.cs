/*
 * Describes one subscription of an entity: its dates, billing day, status, grace period expiry,
 * service, auto-renew flag and tier.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[Serializable]
[DataContract]
public class ExternalSubscriptionBrief
{
    [DataMember]
    [Required]
    public string EntityId { get; set; } = default!;

    /// <summary>
    /// The nullable dates let a subscription lack a start, end or next bill date.
    /// </summary>
    [DataMember]
    public DateTime? SubscriptionStartDate { get; set; }

    [DataMember]
    public DateTime? SubscriptionEndDate { get; set; }

    [DataMember]
    public DateTime? NextBillDate { get; set; }

    /// <summary>
    /// No range check is made here, and an unset value is 0.
    /// </summary>
    [DataMember]
    public int MonthlyBillingDay { get; set; }

    [DataMember]
    public SubscriptionStatus Status { get; set; }

    [DataMember]
    public DateTime? OnHoldGracePeriodExpiryDate { get; set; }

    [DataMember]
    [Required]
    public SubscriptionService ServiceType { get; set; }

    [DataMember]
    public bool AutoRenew { get; set; }

    [DataMember]
    public SubscriptionTier SubscriptionTier { get; set; } = default!;
}
