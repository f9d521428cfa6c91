/*
 * Carries a primary account's email, whether it is approved, whether an activation email was sent,
 * and the activation link.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class PrimaryAccountApPortalBrief
    {
        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public bool Approved { get; set; }
        [DataMember]
        public bool ActivationEmailSent { get; set; }
        [DataMember]
        public string ActivationLink { get; set; }
    }
}
