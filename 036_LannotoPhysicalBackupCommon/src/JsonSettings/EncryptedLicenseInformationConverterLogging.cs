/*
 * Variant of the license converter intended for log output. WriteJson always emits an empty
 * string, so no license data reaches the serialized text. ReadJson still decrypts normally through
 * DecryptString on the existing value.
 */
using System;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Lannoto.PhysicalBackup.Providers.Security;
using Newtonsoft.Json;

namespace Lannoto.PhysicalBackup.Common.JsonSettings
{
    public class EncryptedLicenseInformationConverterLogging : JsonConverter<LicenseInformation>
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        public override void WriteJson(JsonWriter writer, LicenseInformation value, JsonSerializer serializer)
        {
            ICryptographyProvider crypto = new CryptographyProvider();
            // Text written by this converter cannot be read back into a license, because ReadJson
            // would then receive an empty string to decrypt.
            writer.WriteValue(""); // don't write encrypted license to the log!
        }

        public override LicenseInformation ReadJson(JsonReader reader, Type objectType, LicenseInformation existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            ICryptographyProvider crypto = new CryptographyProvider();
            // The cast throws for non-string tokens, and a JSON null arrives as null.
            var serialized = (string)reader.Value;
            return existingValue.DecryptString(crypto, serialized);
        }
    }
}
