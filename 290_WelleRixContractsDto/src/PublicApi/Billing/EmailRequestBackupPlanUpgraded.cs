/*
 * Carries the fields of an email request for a backup plan upgrade: entity, new limit, expiry
 * date, service and an optional tier.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[DataContract]
public class EmailRequestBackupPlanUpgraded
{
    [DataMember]
    [Required]
    public string EntityId { get; set; } = default!;

    [DataMember]
    [Required]
    public int SubscriptionLimit { get; set; } = default!;

    [DataMember]
    [Required]
    public DateTime SubscriptionExpiryDate { get; set; } = default!;

    [DataMember]
    [Required]
    public SubscriptionService ServiceType { get; set; } = default!;

    /// <summary>
    /// This is the only member without Required; when unset it holds the enum's zero value.
    /// </summary>
    [DataMember]
    public SubscriptionTier SubscriptionTier { get; set; }
}
