/*
 * Carries one account's email with two flags, activated and primary, as a serialized data contract
 * for the billing API.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class AccountApPortalBrief
    {
        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public bool Activated { get; set; }

        [DataMember]
        public bool Primary { get; set; }
    }
}
