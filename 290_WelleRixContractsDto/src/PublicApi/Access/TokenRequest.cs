/*
 * Request pairing an email address with an entity id and activation token, all three marked
 * Required for validation.
 */
using System.ComponentModel.DataAnnotations;

namespace WelleRix.Contracts.Dto.PublicApi.Access
{
    public class TokenRequest
    {
        [Required]
        [DataType(DataType.EmailAddress)]
        public string Email { get; set; }
        [Required]
        public string EntityId { get; set; }
        [Required]
        public string ActivationToken { get; set; }
    }
}
