/*
 * Serializable user details that hold only a display name.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.CredentialManagement
{
    [DataContract]
    [KnownType(typeof(UserDetails))]
    public class UserDetails
    {
        [DataMember]
        public string DisplayName { get; set; }
    }
}
