/*
 * A Json.NET converter that writes a LannotoEncryptedString as the single string returned by
 * EncryptString. On read, it creates a fresh LannotoEncryptedString from an empty string and lets
 * DecryptString fill it from the token. Because existingValue is ignored, each read produces a new
 * instance. LowercaseJsonSerializer registers this converter.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.EndPointBackup.Providers.Security;
using Newtonsoft.Json;
using System;

namespace Lannoto.EndPointBackup.Common.JsonSettings
{
    public class EncryptedStringConverter : JsonConverter<LannotoEncryptedString>
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,            
        };

        public override void WriteJson(JsonWriter writer, LannotoEncryptedString value, JsonSerializer serializer)
        {
            ICryptographyProvider cryptographyProvider = new CryptographyProvider();
            writer.WriteValue(value.EncryptString(cryptographyProvider));
        }

        public override LannotoEncryptedString ReadJson(JsonReader reader, Type objectType, LannotoEncryptedString existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            ICryptographyProvider cryptographyProvider = new CryptographyProvider();
            // Starts from an empty instance through the explicit conversion from string.
            LannotoEncryptedString existingString = (LannotoEncryptedString)"";
            var objectValue = (string)reader.Value;
            // Nothing is taken from this call's return; the result depends on DecryptString
            // changing existingString in place.
            existingString.DecryptString(cryptographyProvider, objectValue);
            return existingString;
        }

    }
}
