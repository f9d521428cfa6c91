/*
 * Data contract carrying only a user's display name for serialization.
 */
using System.Runtime.Serialization;
using System.Security.Principal;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    [DataContract]
    [KnownType(typeof(UserDetails))]
    public class UserDetails
    {
        [DataMember]
        public string DisplayName { get; set; }
    }
}
