/*
 * Carries the data for an email that starts a trial: entity and contact, trial dates, the service
 * and distributor details. The four distributor strings carry no Required, so they may stay null
 * whatever NotifyDistributor holds; nothing here ties them to that flag.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[DataContract]
public class EmailRequestStartSplaTrial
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
    /// Nullable with Required, so a null date is allowed by the type but fails DataAnnotations
    /// validation.
    /// </summary>
    [DataMember]
    [Required]
    public DateTime? TrialStartDate { get; set; } = default!;

    [DataMember]
    [Required]
    public DateTime? TrialEndDate { get; set; } = default!;

    [DataMember]
    [Required]
    public string EntityContactFullName { get; set; } = default!;

    [DataMember]
    [Required]
    public string EntityContactEmail { get; set; } = default!;

    /// <summary>
    /// Required cannot reject a bool, so both true and false always pass.
    /// </summary>
    [DataMember]
    [Required]
    public bool NotifyDistributor { get; set; } = default!;

    [DataMember]
    public string DistributorName { get; set; } = default!;

    [DataMember]
    public string DistributorCountry { get; set; } = default!;

    [DataMember]
    public string DistributorContactFullName { get; set; } = default!;

    [DataMember]
    public string DistributorContactEmail { get; set; } = default!;

    [DataMember]
    [Required]
    public SubscriptionService ServiceType { get; set; } = default!;
}
