/*
 * SerializeObject turns any object into indented JSON with the three encrypting converters
 * attached. Encrypted strings, license information and CMC settings therefore appear as encrypted
 * text.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Lannoto.PhysicalBackup.Common.JsonSettings
{
    public class LowercaseJsonSerializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new LowercaseContractResolver()
        };

        public class LowercaseContractResolver : DefaultContractResolver
        {
            protected override string ResolvePropertyName(string propertyName)
            {
                // ToLower uses the current culture, so "BackupPath" becomes "backuppath".
                return propertyName.ToLower();
            }
        }

        public static string SerializeObject(object o)
        {
            // A new converter list is built on each call, so no converter state is shared between
            // calls.
            var converters = new List<JsonConverter>() { new EncryptedStringConverter(), new EncryptedLicenseInformationConverter(), new EncryptedCmcSettingConverter() };
            return JsonConvert.SerializeObject(o, Formatting.Indented, converters.ToArray());
        }
    }
}
