using System.ComponentModel.DataAnnotations;

namespace WelleRix.Contracts.Dto.SupportApi.Entity
{
    /// <summary>
    /// Plain request model with no DataContract. Validation relies on the DataAnnotations
    /// attributes.
    /// </summary>
    public class EntitySearchRequest
    {
        /// <summary>
        /// Search terms will be matched against the following fields if specified:
        /// AccountId, AccountEmail, EntityDisplayName, some profile fields are made to be less exact.
        /// </summary>
        [Required]
        public string Text { get; set; }
    }
}
