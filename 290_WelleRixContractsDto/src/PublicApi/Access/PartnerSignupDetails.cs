/*
 * Partner sign-up form that ties an entity id and activation token to company, locale, name and
 * password details. Every property is marked Required, so validation fails if any is missing.
 */
using System.ComponentModel.DataAnnotations;

namespace WelleRix.Contracts.Dto.PublicApi.Access
{
    public class PartnerSignupDetails
    {
        [Required]
        public string EntityId { get; set; }
        [Required]
        public string ActivationToken { get; set; }
        [Required]
        public string CompanyName { get; set; }
        [Required]
        public string TimezoneId { get; set; }
        [Required]
        public string LanguageCode { get; set; }
        [Required]
        public string FirstName { get; set; }
        [Required]
        public string LastName { get; set; }
        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }
    }
}
