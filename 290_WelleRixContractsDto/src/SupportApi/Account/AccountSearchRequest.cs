using System.ComponentModel.DataAnnotations;

namespace WelleRix.Contracts.Dto.SupportApi.Account
{
    /// <summary>
    /// Search request for accounts. ExactSearch selects whether matching is exact.
    /// </summary>
    public class AccountSearchRequest
    {
        /// <summary>
        /// Search terms will be matched against the following fields if specified:
        /// AccountId, AccountEmail, OwnableEntityPk, EntityDisplayName
        /// </summary>
        [Required]
        public string Text { get; set; }
        [Required]
        public bool ExactSearch { get; set; }
    }
}
