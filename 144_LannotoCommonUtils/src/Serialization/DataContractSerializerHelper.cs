/*
 * Round-trips objects through DataContractSerializer as XML held in a string, a stream or a file.
 * The serialize methods build the serializer from the object's runtime type, so a null object
 * fails at GetType, while the deserialize methods use the requested type T. The file methods open
 * a FileStream and delegate to the stream methods.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Lannoto.Common.Utils.Serialization
{
    public class DataContractSerializerHelper
    {
        public static string SerializeToString(object obj)
        {
            DataContractSerializer writer = new DataContractSerializer(obj.GetType());

            StringBuilder sb = new StringBuilder();
            using (XmlWriter xmlWriter = XmlWriter.Create(sb))
            {
                writer.WriteObject(xmlWriter, obj);
                // Flushing before reading the StringBuilder makes sure all buffered XML has been
                // written into it.
                xmlWriter.Flush();
                return sb.ToString();
            }
        }

        public static T DeserializeFromString<T>(string xml)
        {
            using (XmlReader xmlReader = XmlReader.Create(new StringReader(xml)))
            {
                DataContractSerializer reader = new DataContractSerializer(typeof(T));
                return (T)reader.ReadObject(xmlReader);
            }
        }

        public static void SerializeToStream(object obj, Stream stream)
        {
            DataContractSerializer writer = new DataContractSerializer(obj.GetType());
            writer.WriteObject(stream, obj);
        }

        public static T DeserializeFromStream<T>(Stream stream)
        {
            DataContractSerializer reader = new DataContractSerializer(typeof(T));
            return (T)reader.ReadObject(stream);
        }

        public static void SerializeToFile<T>(T obj, string filePath, FileMode fileMode = FileMode.Create)
        {
            // With the default FileMode.Create an existing file is truncated; FileShare.Read lets
            // others read the file while it is being written.
            using (FileStream stream = new FileStream(filePath, fileMode, FileAccess.Write, FileShare.Read))
            {
                SerializeToStream(obj, stream);
                stream.Flush();
                stream.Close();
            }
        }

        public static T DeserializeFromFile<T>(string filePath)
        {
            // Opening with FileMode.Open throws if the file does not exist.
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return DeserializeFromStream<T>(stream);
            }
        }
    }
}
