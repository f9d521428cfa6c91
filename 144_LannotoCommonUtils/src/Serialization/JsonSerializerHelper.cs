/*
 * Round-trips objects as JSON through DataContractJsonSerializer in the same way as the XML
 * helper. The file and string methods wrap the stream methods, serialization uses the object's
 * runtime type and deserialization the requested type T. Strings are turned into UTF-8 bytes in a
 * MemoryStream, and bytes back into strings the same way.
 */
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;
using System;

namespace Lannoto.Common.Utils.Serialization
{
    public static class JsonSerializerHelper
    {
        public static void SerializeToFile<T>(T obj, string filePath, FileMode fileMode = FileMode.Create)
        {
            // Any other FileMode passes straight through; FileShare.Read allows concurrent readers
            // while the file is written.
            using (FileStream stream = new FileStream(filePath, fileMode, FileAccess.Write, FileShare.Read))
            {
                SerializeToStream(obj, stream);
                stream.Flush();
                stream.Close();
            }
        }

        public static T DeserializeFromFile<T>(string filePath)
        {
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return DeserializeFromStream<T>(stream);
            }
        }

        public static void SerializeToStream(object obj, Stream stream)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
            serializer.WriteObject(stream, obj);
        }

        public static T DeserializeFromStream<T>(Stream stream)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            return (T)serializer.ReadObject(stream);
        }

        public static String SerializeToString(object obj)
        {
            using (MemoryStream mStream = new MemoryStream())
            {
                SerializeToStream(obj, mStream);
                // Rewinding is required because writing left the position at the end, where
                // ReadToEnd would return an empty string.
                mStream.Position = 0;
                using (StreamReader streamReader = new StreamReader(mStream, Encoding.UTF8))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        public static T DeserializeFromString<T>(string json)
        {
            // The JSON text is encoded as UTF-8 bytes, an encoding the serializer reads.
            using (MemoryStream mStream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return DeserializeFromStream<T>(mStream);
            }
        }
    }
}
