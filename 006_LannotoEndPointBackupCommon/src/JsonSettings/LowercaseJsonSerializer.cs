/*
 * Serializes any object to indented JSON using the three encrypting converters. Values of type
 * LannotoEncryptedString, LicenseInformation and CmcSettings each appear as a single string
 * produced by their encryption methods. The class also defines a contract resolver that lowercases
 * property names.
 */
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Lannoto.EndPointBackup.Common.JsonSettings
{
    public class LowercaseJsonSerializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new LowercaseContractResolver(),            
        };

        public static string SerializeObject(object o)
        {
            // A new converter list is built on every call; Json.NET applies the first converter
            // whose type matches each value.
            var converters = new System.Collections.Generic.List<JsonConverter>()
            {
                new EncryptedStringConverter(),
                new EncryptedLicenseInformationConverter(),
                new EncryptedCmcSettingConverter()
            };

            return JsonConvert.SerializeObject(o, Formatting.Indented, converters.ToArray());
        }

        /// <summary>
        /// Maps each property name to its lowercase form, for example BackupPath to backuppath.
        /// ToLower follows the current culture's casing rules.
        /// </summary>
        public class LowercaseContractResolver : DefaultContractResolver
        {
            protected override string ResolvePropertyName(string propertyName)
            {
                return propertyName.ToLower();
            }
        }
    }
}
