/*
 * Describes a product preview: name, description, expiry date, tier and an optional limit.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[Serializable]
[DataContract]
public class ExternalSubscriptionProductPreviewBrief
{
    [DataMember]
    public string ProductName { get; set; } = default!;

    [DataMember]
    public string ProductDescription { get; set; } = default!;

    [DataMember]
    public DateTime ExpiryDate { get; set; }

    /// <summary>
    /// Nullable, so null and 0 are distinct values.
    /// </summary>
    [DataMember]
    public int? Limit { get; set; }
    
    [DataMember]
    public SubscriptionTier SubscriptionTier { get; set; }
}
