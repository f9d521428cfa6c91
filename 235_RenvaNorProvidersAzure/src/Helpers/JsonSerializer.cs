/*
 * Converts objects to and from JSON text or files with DataContractJsonSerializer, using UTF-8 and
 * the object's runtime type as the contract.
 */
namespace RenvaNor.Providers.Azure.Helpers
{
    using System.IO;
    using System.Runtime.Serialization.Json;
    using System.Text;

    public static class JsonSerializer
    {
        public static T Deserialize<T>(string json)
        {
            // The instance is made only to learn the type to read, so T needs a public
            // parameterless constructor; the parsed object then replaces it.
            var obj = System.Activator.CreateInstance<T>();

            using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(obj.GetType());
                obj = (T)serializer.ReadObject(memoryStream);
                return obj;
            }
        }

        public static string Serialize<T>(T obj, bool toCamelCase = false)
        {
            // Uses the runtime type of obj, so a null obj throws before anything is written.
            var serializer = new DataContractJsonSerializer(obj.GetType());
            using (var memoryStream = new MemoryStream())
            {
                serializer.WriteObject(memoryStream, obj);

                return Encoding.UTF8.GetString(memoryStream.ToArray());
            }
        }

        public static void SerializeToDisk<T>(T obj, string filePath)
        {
            var serializer = new DataContractJsonSerializer(obj.GetType());

            // FileMode.Create overwrites any existing file at filePath.
            using (var file = new FileStream(filePath, FileMode.Create))
            {
                serializer.WriteObject(file, obj);
                file.Close();
            }
        }

        public static T DeserializeFromDisk<T>(string filePath)
        {
            var obj = System.Activator.CreateInstance<T>();

            // FileShare.Read lets other readers open the file while it is being parsed.
            using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var serializer = new DataContractJsonSerializer(obj.GetType());
                obj = (T)serializer.ReadObject(file);
                return obj;
            }
        }
    }
}
