/*
 * Newtonsoft.Json converter that stores a CmcSettings object as one JSON string. WriteJson creates
 * a new CryptographyProvider and writes the string returned by EncryptStringObject. ReadJson takes
 * the token's string value and decrypts it back through DecryptString.
 */
using System;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Lannoto.PhysicalBackup.Providers.Security;
using Newtonsoft.Json;

namespace Lannoto.PhysicalBackup.Common.JsonSettings
{
    public class EncryptedCmcSettingConverter : JsonConverter<CmcSettings>
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        public override void WriteJson(JsonWriter writer, CmcSettings value, JsonSerializer serializer)
        {
            ICryptographyProvider crypto = new CryptographyProvider();
            writer.WriteValue(value.EncryptStringObject(crypto));
        }

        public override CmcSettings ReadJson(JsonReader reader, Type objectType, CmcSettings existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            ICryptographyProvider crypto = new CryptographyProvider();
            // A direct cast, so a token whose value is not a string throws InvalidCastException. A
            // JSON null arrives here as null.
            var serialized = (string)reader.Value;
            // The decryption goes through the instance the serializer passes in, and the method
            // returns DecryptString's result rather than existingValue itself.
            return existingValue.DecryptString(crypto, serialized);
        }
    }
}
