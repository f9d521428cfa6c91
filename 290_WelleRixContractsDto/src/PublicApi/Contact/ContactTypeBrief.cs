/*
 * Adds a Description string to the lookup members inherited from LookupBrief.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Contact
{
    [DataContract]
    public class ContactTypeBrief : LookupBrief
    {
        [DataMember]
        public string Description { get; set; }
    }
}
