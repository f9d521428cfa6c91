/*
 * Describes one service of an entity on top of the BaseBrief members: its type, distribution link,
 * activation token and an optional tier.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[DataContract]
public class EntityServiceBrief : BaseBrief
{
    [DataMember]
    public string EntityId { get; set; } = default!;

    [DataMember]
    public SubscriptionService Type { get; set; } = default!;

    /// <summary>
    /// The null-forgiving operator does nothing on a bool; the initial value is just false.
    /// </summary>
    [DataMember]
    public bool IsDistribution { get; set; } = false!;

    [DataMember]
    public string? DistributorRef { get; set; } = default!;

    [DataMember]
    public string? DistributorName { get; set; } = default!;

    [DataMember]
    public string SubscriptionActivationToken { get; set; } = default!;

    /// <summary>
    /// Nullable here, unlike the non-nullable tier on the email requests.
    /// </summary>
    [DataMember]
    public SubscriptionTier? SubscriptionTier { get; set; }
}
