/*
 * Names a customer entity and the app to activate; neither member has validation attributes, so
 * both can arrive unset.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[DataContract]
public class EntityAppActivationRequest
{
    [DataMember]
    public string CustomerEntityId { get; set; } = default!;

    [DataMember]
    public SubscriptionService App { get; set; } = default!;
}
