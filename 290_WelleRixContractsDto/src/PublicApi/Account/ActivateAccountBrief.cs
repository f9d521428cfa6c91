/*
 * Carries an account with token-validity and active flags for an activation result.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Account
{
    public class ActivateAccountBrief
    {
        public AccountBrief Account { get; set; }
        public bool TokenValid { get; set; }
        public bool Active { get; set; }
    }
}
