/*
 * A Json.NET converter that stores a CmcSettings object as one JSON string value instead of a JSON
 * object, and rebuilds the object from that string on read. Both directions create a new
 * CryptographyProvider on each call and hand it to the CmcSettings encryption methods.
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
    public class EncryptedCmcSettingConverter : JsonConverter<CmcSettings>
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public override void WriteJson(JsonWriter writer, CmcSettings value, JsonSerializer serializer)
        {
            ICryptographyProvider cryptographyProvider = new CryptographyProvider();
            // The whole object is written as the single string that EncryptStringObject returns,
            // so the output can only be read back through this converter.
            writer.WriteValue(value.EncryptStringObject(cryptographyProvider));
        }

        public override CmcSettings ReadJson(JsonReader reader, Type objectType, CmcSettings existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            ICryptographyProvider cryptographyProvider = new CryptographyProvider();
            // The cast expects a string token; a number or boolean token fails the cast.
            var objectValue = (string)reader.Value;
            // The result is built through existingValue, the instance Json.NET passes in, rather
            // than through a newly constructed CmcSettings.
            return existingValue.DecryptString(cryptographyProvider, objectValue);
        }

    }
}
