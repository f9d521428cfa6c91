/*
 * Newtonsoft.Json converter that writes a LicenseInformation object as a single encrypted string
 * and reads it back. Each call creates its own CryptographyProvider. Reading casts the token to
 * string and hands it to DecryptString on the existing value.
 */
using System;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Lannoto.PhysicalBackup.Providers.Security;
using Newtonsoft.Json;

namespace Lannoto.PhysicalBackup.Common.JsonSettings
{
    public class EncryptedLicenseInformationConverter : JsonConverter<LicenseInformation>
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        public override void WriteJson(JsonWriter writer, LicenseInformation value, JsonSerializer serializer)
        {
            ICryptographyProvider crypto = new CryptographyProvider();
            writer.WriteValue(value.EncryptStringObject(crypto));
        }

        public override LicenseInformation ReadJson(JsonReader reader, Type objectType, LicenseInformation existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            ICryptographyProvider crypto = new CryptographyProvider();
            // Throws InvalidCastException when the token is not a string, such as an object or a
            // number.
            var serialized = (string)reader.Value;
            // The method returns whatever DecryptString produces, not existingValue.
            return existingValue.DecryptString(crypto, serialized);
        }
    }
}
