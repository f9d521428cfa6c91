using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.BaasApi
{
    /// <summary>
    /// Portal credentials an offsite server signs in with.
    /// </summary>
    [DataContract]
    public class BaasAuthenticationDetails
    {
        [DataMember]
        public string AccessKey { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public bool InstallationSupportsVellaRel { get; set; }
    }
}
