/*
 * Holds credentials for a physical server: Username, Password and AccessKey strings, plus a flag
 * for whether the installation supports VellaRel.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerApi
{
    [DataContract]
    public class PhysicalServerAuthenticationDetails
    {
        [DataMember] public string Username { get; set; }
        [DataMember] public string Password { get; set; }
        [DataMember] public string AccessKey { get; set; }
        [DataMember] public bool InstallationSupportsVellaRel { get; set; }
    }
}
