/*
 * Carries an entity's endpoint limit. Required can reject only the id string, because an int is
 * never null.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[DataContract]
public class ExternalEndpointSubscriptionLimitBrief
{
    [DataMember]
    [Required]
    public string EntityId { get; set; } = default!;

    [DataMember]
    [Required]
    public int EndpointLimit { get; set; }
}
