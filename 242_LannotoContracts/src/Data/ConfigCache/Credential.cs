/*
 * Serializable credential record. It holds an id, credential type and domain, a username and
 * password kept as SecureString, a hash type and a flag saying whether the password is clear text.
 */
using System.Runtime.Serialization;
using System.Security;
using Lannoto.Contracts.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;

namespace Lannoto.Contracts.Data.ConfigCache
{
    [DataContract]
    public class Credential
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public CredentialTypes CredentialType { get; set; }
        [DataMember]
        public string Domain { get; set; }

        /// <summary>
        /// Username and Password have no [DataMember], so data contract serialization leaves them
        /// out; Json.NET writes them through SecureStringJsonConverter.
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(SecureStringJsonConverter))]
        public SecureString Username { get; set; }

        [JsonProperty]
        [JsonConverter(typeof(SecureStringJsonConverter))]
        public SecureString Password { get; set; }
        [DataMember]
        public HashType HashType { get; set; }
        [DataMember]
        public bool PasswordIsClearText { get; set; }
    }
}
