/*
 * A Json.NET converter that writes every LannotoEncryptedString as an empty string, so neither the
 * plain nor the encrypted text reaches the output. It reads a string token exactly as
 * EncryptedStringConverter does, decrypting it into a new instance. Text written by this converter
 * therefore reads back as a decryption of an empty string, not as the original value.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.EndPointBackup.Providers.Security;
using Newtonsoft.Json;
using System;

namespace Lannoto.EndPointBackup.Common.JsonSettings
{
    public class EncryptedStringConverterLogging : JsonConverter<LannotoEncryptedString>
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public override void WriteJson(JsonWriter writer, LannotoEncryptedString value, JsonSerializer serializer)
        {

            // The value is ignored entirely.
            writer.WriteValue("");
        }

        public override LannotoEncryptedString ReadJson(JsonReader reader, Type objectType, LannotoEncryptedString existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            ICryptographyProvider cryptographyProvider = new CryptographyProvider();
            // A new empty instance is filled in place by DecryptString, and existingValue is not
            // used.
            LannotoEncryptedString existingString = (LannotoEncryptedString)"";
            var objectValue = (string)reader.Value;
            existingString.DecryptString(cryptographyProvider, objectValue);
            return existingString;
        }

    }
}
