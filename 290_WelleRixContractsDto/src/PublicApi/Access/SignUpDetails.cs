/*
 * Request body for signing up a company entity together with its first user. The Required
 * attributes mark the fields that DataAnnotations validation rejects when they are missing.
 * EntityId, ParentEntityId, ExternalId and Roles are optional and stay null unless a caller sets
 * them.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using WelleRix.Contracts.Dto.PublicApi.Account;

namespace WelleRix.Contracts.Dto.PublicApi.Access
{
    public class SignUpDetails
    {
        public string EntityId { get; set; }

        public string ParentEntityId { get; set; }
        
        [Required]
        public string EntityTypeCode { get; set; }
        
        public string ExternalId { get; set; }
        
        [Required]
        public string CompanyName { get; set; }
        
        [Required]
        public string CountryCode { get; set; }
        
        [Required]
        public string TimezoneId { get; set; }
        
        [Required]
        public string LanguageCode { get; set; }
        
        [Required]
        public string FirstName { get; set; }

        [Required]
        public string LastName { get; set; }

        /// <summary>
        /// The DataType attributes only hint at the expected format for display and editing; they
        /// do not check that the value is a well-formed address or password.
        /// </summary>
        [Required]
        [DataType(DataType.EmailAddress)]
        public string Email { get; set; }

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        public List<RoleBrief> Roles { get; set; }
    }
}
