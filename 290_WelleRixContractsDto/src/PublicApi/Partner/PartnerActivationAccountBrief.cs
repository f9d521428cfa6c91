/*
 * Carries one partner activation account: its identifier, the holder's name and email address.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Partner
{
    public class PartnerActivationAccountBrief
    {
        public string AccountId { get; set;}

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string EmailAddress { get; set; }
    }
}
