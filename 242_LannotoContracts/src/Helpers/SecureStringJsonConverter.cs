/*
 * Lets Json.NET write a SecureString as a plain JSON string and rebuild one from a JSON value,
 * using ToUnsecureString and ToSecureString extensions.
 */
using System;
using System.Security;
using Newtonsoft.Json;

namespace Lannoto.Contracts.Helpers
{
    public class SecureStringJsonConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((SecureString)value).ToUnsecureString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The token value is turned into text through ToString first, so a JSON number such as
            // 42 becomes the string "42".
            return reader.Value.ToString().ToSecureString();
        }

        /// <summary>
        /// Accepts SecureString target types.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(SecureString);
        }
    }
}
