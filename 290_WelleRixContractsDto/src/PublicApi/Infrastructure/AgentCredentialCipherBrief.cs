/*
 * Pairs an agent id with a cipher string and a list of host ids. All three are Required, so
 * validation rejects a null for any of them.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    public class AgentCredentialCipherBrief
    {
        [System.ComponentModel.DataAnnotations.Required]
        public string AgentId { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string Cipher { get; set; }
        /// <summary>
        /// Required only rejects null here; an empty list still passes.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.List<string> HostIds { get; set; }
    }
}
