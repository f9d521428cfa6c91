/*
 * Carries what is needed to turn an unmanaged offsite server backup location into a managed one:
 * the pool, the account, credentials, the server address, int data and control ports, and the
 * encryption method used.
 */
using WelleRix.Contracts.Dto.Enums;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class UnmanagedOffsiteServerBackupLocationToManagedBrief : IEncryption
    {
        [DataMember]
        public string CurrentPoolId { get; set; }
        [DataMember]
        public string AccountId { get; set; }
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string Password { get; set; }
        [DataMember]
        public string OffsiteServerId { get; set; }
        [DataMember]
        public string ServerAddress { get; set; }
        [DataMember]
        public int DataPort { get; set; }
        [DataMember]
        public int ControlPort { get; set; }

        /// <summary>
        /// CipherText is the IEncryption view of Password and has no storage of its own, so writing
        /// it replaces Password. It is not a DataMember, so only Password is serialized.
        /// </summary>
        public string CipherText
        {
            get
            {
                return Password;
            }
            set
            {
                Password = value;
            }
        }

        [DataMember]
        public EncryptionMethod EncryptionUsed { get; set; }
    }
}
