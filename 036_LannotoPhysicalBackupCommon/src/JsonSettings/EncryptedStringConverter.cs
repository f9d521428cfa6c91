/*
 * Converts LannotoEncryptedString values to and from a JSON string token. On write, the value's
 * EncryptString output is emitted as plain JSON text. On read, an empty instance is created from a
 * string constant and filled in by decrypting the token's text.
 */
using System;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Lannoto.PhysicalBackup.Providers.Security;
using Newtonsoft.Json;

namespace Lannoto.PhysicalBackup.Common.JsonSettings
{
    /// <summary>
    /// Stores LannotoEncryptedString as its encrypted text; reading always builds a new instance
    /// and ignores existingValue.
    /// </summary>
    public class EncryptedStringConverter : JsonConverter<LannotoEncryptedString>
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        public override void WriteJson(JsonWriter writer, LannotoEncryptedString value, JsonSerializer serializer)
        {
            ICryptographyProvider crypto = new CryptographyProvider();
            // EncryptString returns text, so the JSON holds a simple string token rather than an
            // object.
            writer.WriteValue(value.EncryptString(crypto));
        }

        public override LannotoEncryptedString ReadJson(JsonReader reader, Type objectType, LannotoEncryptedString existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            const string val = "";
            ICryptographyProvider crypto = new CryptographyProvider();
            // The implicit conversion from string creates the instance that DecryptString then
            // fills in place.
            LannotoEncryptedString eval = val;
            var serialized = (string)reader.Value;
            // DecryptString's return value is discarded, so the result is whatever state this call
            // leaves on eval.
            eval.DecryptString(crypto, serialized);
            return eval;
        }
    }
}
