/*
 * Invite result that inherits every request field and adds the new entity id, activation link and
 * data centre.
 */
using System.ComponentModel.DataAnnotations;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Access
{
    public class InternalInviteResponse : InternalInviteRequest
    {
        [Required]
        public string EntityId { get; set; }
        [Required]
        public string ActivationLink { get; set; }
        [Required]
        public DataCentre? DataCentre { get; set; }
    }
}
