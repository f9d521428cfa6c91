/*
 * A Json.NET converter for LicenseInformation whose write side always emits an empty string, so
 * serialized output carries no license data. Its read side still decrypts a string through
 * LicenseInformation.Decrypt. As a result, JSON written by this converter cannot be read back into
 * a license.
 */
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Providers.Security;
using Newtonsoft.Json;
using System;

namespace Lannoto.EndPointBackup.Common.JsonSettings
{
    public class EncryptedLicenseInformationConverterLogging : JsonConverter<LicenseInformation>
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public override void WriteJson(JsonWriter writer, LicenseInformation value, JsonSerializer serializer)
        {
            CryptographyProvider cryptographyProvider = new CryptographyProvider();

            // The value is never read; the empty string is written no matter what the license
            // holds.
            writer.WriteValue("");
        }

        public override LicenseInformation ReadJson(JsonReader reader, Type objectType, LicenseInformation existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            CryptographyProvider cryptographyProvider = new CryptographyProvider();
            // Reading works the same way as in EncryptedLicenseInformationConverter, so input
            // written by that converter is accepted.
            var objectValue = (string)reader.Value;
            return LicenseInformation.Decrypt(cryptographyProvider, objectValue);
        }

    }
}
