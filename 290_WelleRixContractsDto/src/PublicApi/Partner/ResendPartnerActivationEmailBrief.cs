/*
 * Request to resend a partner activation email; DataAnnotations validation requires all three
 * values and a well-formed email address.
 */
using System.ComponentModel.DataAnnotations;

namespace WelleRix.Contracts.Dto.PublicApi.Partner
{
    public class ResendPartnerActivationEmailBrief
    {
        [Required]
        public string EntityId { get; set; }

        [Required]
        public string AccountId { get; set; }

        [Required]
        [EmailAddress]
        public string EmailAddress { get; set; }
    }
}
