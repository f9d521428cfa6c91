/*
 * Holds the data for an activation email, pairing the entity and its contact with the distributor
 * and its contact, plus the service and an optional tier.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[DataContract]
public class EmailRequestSubscriptionActivated
{
    [DataMember]
    [Required]
    public string LannotoSalesEmail { get; set; } = default!;

    [DataMember]
    [Required]
    public string EntityId { get; set; } = default!;

    [DataMember]
    [Required]
    public string EntityName { get; set; } = default!;

    /// <summary>
    /// Non-nullable, so Required never rejects it; an unset date stays DateTime.MinValue.
    /// </summary>
    [DataMember]
    [Required]
    public DateTime ActivationDate { get; set; } = default!;

    [DataMember]
    [Required]
    public string EntityContactFullName { get; set; } = default!;

    [DataMember]
    [Required]
    public string EntityContactEmail { get; set; } = default!;

    [DataMember]
    [Required]
    public string DistributorName { get; set; } = default!;

    [DataMember]
    [Required]
    public string DistributorCountry { get; set; } = default!;

    [DataMember]
    [Required]
    public string DistributorContactFullName { get; set; } = default!;

    [DataMember]
    [Required]
    public string DistributorContactEmail { get; set; } = default!;

    [DataMember]
    [Required]
    public SubscriptionService ServiceType { get; set; } = default!;

    /// <summary>
    /// This is the only member without Required; when unset it holds the enum's zero value.
    /// </summary>
    [DataMember]
    public SubscriptionTier SubscriptionTier { get; set; }
}
