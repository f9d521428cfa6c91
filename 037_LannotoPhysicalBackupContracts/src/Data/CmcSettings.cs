/*
 * Holds registration settings and round-trips them as one protected string. EncryptStringObject
 * serializes to JSON and then protects the result; DecryptString unprotects and then deserializes,
 * so it needs a provider that can unprotect what the first call produced.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    [DataContract]
    public class CmcSettings
    {
        [DataMember]
        public string AgentPassword { get; set; }
        [DataMember]
        public string ClientId { get; set; }
        [DataMember]
        public string CustomerEntityId { get; set; }
        [DataMember]
        public string PrivatePublicKeyPair { get; set; }
        [DataMember]
        public PhysicalServerMspDetailsBrief MspDetails { get; set; }

        public string EncryptStringObject(ICryptographyProvider cryptographyProvider)
        {
            // Json.NET honours [DataContract], so only the [DataMember] properties end up in the
            // string.
            string serialisedString = JsonConvert.SerializeObject(this);

            return cryptographyProvider.ProtectString(serialisedString);
        }

        public CmcSettings DecryptString(ICryptographyProvider cryptographyProvider, string encryptedString)
        {
            string serialisedString = cryptographyProvider.UnProtectString(encryptedString);

            // Null values and JSON members with no matching property are skipped instead of
            // failing, so a payload with extra fields still loads.
            JsonSerializerSettings settings = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };

            return JsonConvert.DeserializeObject<CmcSettings>(serialisedString, settings);
        }
    }
}
