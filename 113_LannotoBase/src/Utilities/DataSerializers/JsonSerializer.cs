using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Lannoto.Base.Utilities.DataSerializers
{
    /// <summary>
    /// Reads and writes objects as data-contract JSON text, in memory or in a file (settings,
    /// overrides, licence details, job instruction payloads). The offsite clients read the payloads
    /// with the data-contract JSON reader, so dates and durations keep its formats. Callers check a
    /// file exists before reading it.
    /// </summary>
    public class JsonSerializer
    {
        public string Serialize(object value)
        {
            return Serialize(value, true);
        }

        /// <summary>
        /// Without indenting the text stays on one line, as stored in a database column.
        /// </summary>
        public string Serialize(object value, bool indented)
        {
            if (value == null)
            {
                return "null";
            }
            using (var stream = new MemoryStream())
            {
                using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false, indented))
                {
                    new DataContractJsonSerializer(value.GetType()).WriteObject(writer, value);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default(T);
            }
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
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
