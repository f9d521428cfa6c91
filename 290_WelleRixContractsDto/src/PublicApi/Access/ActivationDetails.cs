/*
 * Account activation input; data annotation validation fails unless the account id, password and
 * activation token are all present.
 */
using System.ComponentModel.DataAnnotations;

namespace WelleRix.Contracts.Dto.PublicApi.Access
{
    public class ActivationDetails
    {
        [Required]
        public string AccountId { get; set; }
        [Required]
        public string Password { get; set; }
        [Required]
        public string ActivationToken { get; set; }
    }
}
