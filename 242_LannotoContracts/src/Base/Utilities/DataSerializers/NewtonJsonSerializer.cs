using Lannoto.Contracts.Interfaces.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Lannoto.Base.Utilities.DataSerializers
{
    /// <summary>
    /// The data serializer (IDataSerializer) on Newtonsoft JSON: one-line text, property names as
    /// declared or, when asked, camel-cased. It lives here, beside the interface, in the namespace
    /// its callers name (Lannoto.Base cannot reference the contracts).
    /// </summary>
    public class NewtonJsonSerializer : IDataSerializer
    {
        public T Deserialize<T>(string data)
        {
            return JsonConvert.DeserializeObject<T>(data);
        }

        public string Serialize<T>(T obj, bool toCamelCase = false)
        {
            var settings = new JsonSerializerSettings();
            if (toCamelCase)
            {
                settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            }

            return JsonConvert.SerializeObject(obj, settings);
        }
    }
}
