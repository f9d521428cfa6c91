/*
 * Data contract for one cloud backup location of an offsite server: its provider, friendly name,
 * path, encrypted credentials, location type, active and default flags, and the encryption method
 * used.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.OffsiteServer
{
    [DataContract]
    public class CloudBackupLocationBrief : BaseBrief, IEncryption
    {
        [DataMember]
        public string CloudBackupProviderId { get; set; }

        [DataMember]
        public bool DefaultLocation { get; set; }

        [DataMember]
        public string LocationFriendlyName { get; set; }

        [DataMember]
        public string LocationPath { get; set; }

        [DataMember]
        public string DomainEncrypted { get; set; }

        [DataMember]
        public string UserNameEncrypted { get; set; }

        [DataMember]
        public string PasswordEncrypted { get; set; }

        [DataMember]
        public int LocationType { get; set; }

        [DataMember]
        public bool Active { get; set; }

        /// <summary>
        /// CipherText and PasswordEncrypted share one value, so setting either changes both.
        /// CipherText has no DataMember attribute, so the value is serialized only under
        /// PasswordEncrypted.
        /// </summary>
        public string CipherText { get => PasswordEncrypted; set => PasswordEncrypted = value; }

        [DataMember]
        public Enums.EncryptionMethod EncryptionUsed { get; set; }
    }
}
