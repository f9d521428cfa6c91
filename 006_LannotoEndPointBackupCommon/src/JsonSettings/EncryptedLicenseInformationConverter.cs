/*
 * A Json.NET converter that writes a LicenseInformation as one string produced by the static
 * LicenseInformation.Encrypt, and reads it back with LicenseInformation.Decrypt. Reading ignores
 * existingValue and builds the result from the token string alone. Each call creates its own
 * CryptographyProvider.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.EndPointBackup.Providers.Security;
using Newtonsoft.Json;
using System;

namespace Lannoto.EndPointBackup.Common.JsonSettings
{
    public class EncryptedLicenseInformationConverter : JsonConverter<LicenseInformation>
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public override void WriteJson(JsonWriter writer, LicenseInformation value, JsonSerializer serializer)
        {
            ICryptographyProvider cryptographyProvider = new CryptographyProvider();

            // Encrypt receives both the provider and the value, and its string result takes the
            // place of the whole object in the JSON.
            writer.WriteValue(LicenseInformation.Encrypt(cryptographyProvider, value));
        }

        public override LicenseInformation ReadJson(JsonReader reader, Type objectType, LicenseInformation existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            CryptographyProvider cryptographyProvider = new CryptographyProvider();
            // A non-string token fails this cast, while a JSON null arrives as a null string and
            // is passed on to Decrypt.
            var objectValue = (string)reader.Value;
            return LicenseInformation.Decrypt(cryptographyProvider, objectValue);
        }

    }
}
