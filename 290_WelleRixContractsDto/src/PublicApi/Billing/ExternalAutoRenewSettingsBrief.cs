/*
 * Reports an entity's AutoRenew setting alongside a separate CanUserAutoRenew flag; the two are
 * independent and both default to false.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[DataContract]
public class ExternalAutoRenewSettingsBrief
{
    [DataMember]
    public string EntityId { get; set; } = default!;

    [DataMember]
    public bool AutoRenew { get; set; }

    [DataMember]
    public bool CanUserAutoRenew { get; set; }
}
