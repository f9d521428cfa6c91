/*
 * Wraps a single cipher string as a serializable data contract.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Configuration
{
    [DataContract]
    public class MasterEncryptionKey
    {
        [DataMember]
        public string Cipher { get; set; }
    }
}
