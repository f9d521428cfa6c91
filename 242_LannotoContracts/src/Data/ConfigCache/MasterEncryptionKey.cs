/*
 * One master encryption key with its id, last-used and inserted timestamps, and the key itself
 * held as a SecureString.
 */
using System;
using System.Runtime.Serialization;
using System.Security;
using Lannoto.Contracts.Helpers;
using Newtonsoft.Json;

namespace Lannoto.Contracts.Data.ConfigCache
{
    [DataContract]
    public class MasterEncryptionKey
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public DateTime LastUsed { get; set; }
        [DataMember]
        public DateTime InsertedOn { get; set; }
        [DataMember][JsonProperty]
        [JsonConverter(typeof(SecureStringJsonConverter))]
        public SecureString Key { get; set; }

        /// <summary>
        /// Returns only the Id, so formatting or logging the object shows no key material.
        /// </summary>
        public override string ToString()
        {
            return Id;
        }
    }
}
