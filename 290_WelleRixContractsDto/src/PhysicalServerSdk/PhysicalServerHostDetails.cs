using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    /// <summary>
    /// Hypervisor host to restore to; the password arrives encrypted.
    /// </summary>
    [DataContract]
    public class PhysicalServerHostDetails
    {
        [DataMember]
        public string ServerAddress { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
