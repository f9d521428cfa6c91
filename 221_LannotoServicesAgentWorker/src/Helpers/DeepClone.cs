/*
 * Makes a deep copy of a value by serializing it with BinaryFormatter into an in-memory stream and
 * reading it back, so every object in the graph must be serializable or Serialize throws.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Lannoto.Services.Agent.Worker.Helpers
{
    public static class DeepClone
    {
        public static T Copy<T>(T data)
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, data);
                // Rewinds the stream so that Deserialize reads from the start of the data just
                // written.
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
