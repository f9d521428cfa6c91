/*
 * Pairs an entity id with its VAT number; both strings start null until set.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[Serializable]
[DataContract]
public class ExternalVatNumberBrief
{
    [DataMember]
    public string EntityId { get; set; } = default!;
    
    [DataMember]
    public string VatNumber { get; set; } = default!;
}
