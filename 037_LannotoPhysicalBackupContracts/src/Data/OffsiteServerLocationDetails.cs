/*
 * Serializable address, account and ports of an offsite server; the constructor sets every string
 * to empty and both ports to fixed defaults, so an unset instance still has ports.
 */
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    [DataContract]
    public class OffsiteServerLocationDetails
    {
        public OffsiteServerLocationDetails()
        {
            // When left unchanged, these defaults flow into
            // AosSettings.GetAosFullServerAddressAndUsername.
            ControlPort = 35116;
            TransmitPort = 35117;
            Password = (LannotoEncryptedString)"";
            Username = "";
            ServerAddress = "";
            AosInstallationId = "";
        }
        [DataMember]
        public string AosInstallationId { get; set; }

        [DataMember]
        public string ServerAddress { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public LannotoEncryptedString Password { get; set; }

        [DataMember]
        public int ControlPort { get; set; }

        [DataMember]
        public int TransmitPort { get; set; }
    }
}
