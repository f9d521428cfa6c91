/*
 * Logging variant of the encrypted-string converter. WriteJson writes an empty string in place of
 * every value, while ReadJson decrypts exactly as EncryptedStringConverter does.
 */
using System;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Lannoto.PhysicalBackup.Providers.Security;
using Newtonsoft.Json;

namespace Lannoto.PhysicalBackup.Common.JsonSettings
{
    public class EncryptedStringConverterLogging : JsonConverter<LannotoEncryptedString>
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        public override void WriteJson(JsonWriter writer, LannotoEncryptedString value, JsonSerializer serializer)
        {
            writer.WriteValue(""); // don't write the encrypted string back to the log!
        }

        public override LannotoEncryptedString ReadJson(JsonReader reader, Type objectType, LannotoEncryptedString existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            const string val = "";
            ICryptographyProvider crypto = new CryptographyProvider();
            // A new instance is built from an empty string through the implicit conversion, so
            // existingValue plays no part in the result.
            LannotoEncryptedString eval = val;
            var serialized = (string)reader.Value;
            // The return value of DecryptString is ignored, and eval is relied on to hold the
            // decrypted state.
            eval.DecryptString(crypto, serialized);
            return eval;
        }
    }
}
