/*
 * Describes a partner entity under a parent entity: its account, activation accounts, MSP and
 * distributor flags, portal access, and contact details.
 */
using System.Collections.Generic;
using WelleRix.Contracts.Dto.PublicApi.Contact;
using System.ComponentModel.DataAnnotations;

namespace WelleRix.Contracts.Dto.PublicApi.Partner
{
    public class PartnerBrief
    {
        public string EntityId { get; set; }

        public string AccountId { get; set; }

        public List<PartnerActivationAccountBrief> ActivationAccounts { get; set; }

        /// <summary>
        /// This Required attribute, and the one on DisplayName, only take effect when a
        /// DataAnnotations validator runs over the object.
        /// </summary>
        [Required]
        public string ParentEntityId { get; set; }

        [Required]
        public string DisplayName { get; set; }

        public string DefaultContactEmail { get; set; }

        public bool IsMsp { get; set; }

        public bool IsDistributor { get; set; }

        public bool GrantPortalAccess { get; set; }

        public string EmailAddress { get; set; }

        public bool HasContacts { get; set; }

        public ContactBrief Contact { get; set; }
    }
}
