/*
 * Socket response holding an account id, public key and agent id.
 */
namespace WelleRix.Sdk.Contracts.Data.SocketResponses.Baas
{
    public class AccountForwardPassword
    {
        public string AccountId { get; set; }
        public string PublicKey { get; set; }
        public string AgentId { get; set; }
    }
}
