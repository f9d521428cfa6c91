/*
 * Extends the renewal request with a count of added mailboxes; all base members are inherited
 * unchanged.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[DataContract]
public class EmailRequestSubscriptionUpgraded : EmailRequestSubscriptionRenewed
{
    [DataMember]
    [Required]
    public int AdditionalMailboxes { get; set; } = default!;
}
