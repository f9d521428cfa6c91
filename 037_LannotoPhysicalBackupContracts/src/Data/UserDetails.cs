/*
 * A data-contract type holding only a display name, registered as a known type of itself.
 */
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    [DataContract]
    [KnownType(typeof(UserDetails))]
    public class UserDetails
    {        
        [DataMember]
        public string DisplayName { get; set; }
    }
}
