/*
 * Holds a partner activation's state as three flags (approved, token valid, active), plus the
 * email, company and contact names.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Partner
{
    public class PartnerActivationDetailsBrief
    {
        public bool Approved { get; set; }

        public bool TokenValid { get; set; }

        public bool Active { get; set; }

        public string Email { get; set; }

        public string CompanyName { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }
    }
}
