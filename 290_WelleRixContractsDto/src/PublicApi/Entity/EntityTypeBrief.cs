/*
 * Adds a Description string to the lookup members inherited from LookupBrief.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Entity
{
    [DataContract]
    public class EntityTypeBrief : LookupBrief
    {
        [DataMember]
        public string Description { get; set; }
    }
}
