/*
 * Names the partner entity to remove; a null action means none was supplied.
 */
using WelleRix.Contracts.Dto.PublicApi.Partner.Enums;

namespace WelleRix.Contracts.Dto.PublicApi.Partner
{
    public class RemovePartnerBrief
    {
        public string EntityId { get; set; }

        public RemovePartnerEndpointAction? RemovePartnerEndpointAction { get; set; }
    }
}
