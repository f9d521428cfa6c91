/*
 * Request to assign a signed license key to a list of hosts. Both are Required, though an empty
 * host list still passes.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Licensing
{
    public class AssignLicenseKeyBrief
    {
        [System.ComponentModel.DataAnnotations.Required]
        public string SignedLicenseKey { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.List<Infrastructure.HostBrief> Hosts { get; set; }
    }
}
