/*
 * A LookupBrief extended with a free-text description of the capability.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Account
{
    [DataContract]
    public class CapabilityBrief : LookupBrief
    {
        [DataMember]
        public string Description { get; set; }
    }
}
