/*
 * Holds the data for an interest email, bundling the entity and its contact with the distributor
 * and its contact, plus the service. Every string member is marked Required, so DataAnnotations
 * validation rejects a null, empty or whitespace value in any of them.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[DataContract]
public class EmailRequestShowInterest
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
    /// A non-nullable DateTime is never null, so Required cannot reject it; an unset value stays
    /// DateTime.MinValue.
    /// </summary>
    [DataMember]
    [Required]
    public DateTime ActivationRequestDate { get; set; } = default!;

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
    /// Optional and defaults to false.
    /// </summary>
    [DataMember]
    public bool IsUnmanagedCustomer { get; set; }
}
