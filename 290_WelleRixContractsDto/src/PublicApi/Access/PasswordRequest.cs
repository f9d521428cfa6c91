/*
 * Request to set a new password, with the entity id and activation token also marked Required.
 */
using System.ComponentModel.DataAnnotations;

namespace WelleRix.Contracts.Dto.PublicApi.Access
{
    public class PasswordRequest
    {
        [Required]
        [DataType(DataType.Password)]
        public string NewPassword { get; set; }
        [Required]
        public string EntityId { get; set; }
        [Required]
        public string ActivationToken { get; set; }
    }
}
