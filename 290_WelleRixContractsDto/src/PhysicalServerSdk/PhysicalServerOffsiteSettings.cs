using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    /// <summary>
    /// Offsite server that a physical server copies its backups to; the password arrives encrypted.
    /// </summary>
    [DataContract]
    public class PhysicalServerOffsiteSettings
    {
        [DataMember]
        public string ServerAddress { get; set; }

        [DataMember]
        public int ControlPort { get; set; }

        [DataMember]
        public int TransmitPort { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
