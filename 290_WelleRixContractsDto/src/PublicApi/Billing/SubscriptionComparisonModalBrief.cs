/*
 * Carries the message, title, HTML body and learn-more link of a subscription comparison modal,
 * all as strings that start null.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[Serializable]
[DataContract]
public class SubscriptionComparisonModalBrief
{
    [DataMember]
	public string Message { get; set; } = default!;

    [DataMember]
	public string ModalHtml { get; set; } = default!;

    [DataMember]
    public string LearnMoreUrl { get; set; } = default!;

    [DataMember]
    public string ModalTitle{ get; set; } = default!;
}
