using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Lannoto.Base.Utilities.DataSerializers
{
    /// <summary>
    /// Reads and writes objects as JSON text, in memory or in a file (settings, overrides,
    /// licence details). Callers check a file exists before reading it.
    /// </summary>
    public class JsonSerializer
    {
        public string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }

        /// <summary>
        /// Without indenting the text stays on one line, as stored in a database column.
        /// </summary>
        public string Serialize(object value, bool indented)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None);
        }

        public T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Writes the object to the file, replacing what it held.
        /// </summary>
        public void SerializeToDisk(object value, string path)
        {
            File.WriteAllText(path, Serialize(value), Encoding.UTF8);
        }

        /// <summary>
        /// An empty file gives the type's default (null for a class).
        /// </summary>
        public T DeserializeFromDisk<T>(string path)
        {
            return Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
        }
    }
}
