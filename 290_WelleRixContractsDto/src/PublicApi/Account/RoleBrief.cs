/*
 * A LookupBrief extended with a description and a flag marking the default role.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Account
{
    [DataContract]
    public class RoleBrief : LookupBrief
    {
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public bool IsDefault { get; set; }
    }
}
