/*
 * Restriction flags for one entity, with one bool for each of four services, keyed by
 * RestrictedEntityId. All five members are data members and marked Required.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Account
{
    [DataContract]
    public class AccountRestrictionBrief
    {
        [DataMember] [Required] public string RestrictedEntityId { get; set; }
        [DataMember] [Required] public bool   RestrictedForSharepoint { get; set; }
        [DataMember] [Required] public bool   RestrictedForMailbox { get; set; }
        [DataMember] [Required] public bool   RestrictedForEndpoint { get; set; }
        [DataMember] [Required] public bool   RestrictedForRentevan { get; set; }
    }
}
