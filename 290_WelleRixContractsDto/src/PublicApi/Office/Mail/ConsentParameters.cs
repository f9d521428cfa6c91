/*
 * Holds tenant, domain, entity and reauthentication identifiers with two flags; unlike its
 * neighbouring types it carries no data-contract attributes.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    public class ConsentParameters
    {
        public string TenantId { get; set; }
        public string Domain { get; set; }
        public string EntityId { get; set; }
        public string ReauthenticateDomainId { get; set; }
        public bool RestoreSpecific { get; set; }
        public bool HasError { get; set; }
    }
}
