using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Lannoto.Base.Utilities
{
    /// <summary>
    /// Reads and writes small JSON state files (realm limits, resume points, last backup info) so
    /// that a crash while writing never leaves a half-written file: the text goes to a temporary
    /// file beside the target first, which then replaces the target.
    /// </summary>
    public class SafeJsonSerializer
    {
        private const string TempSuffix = ".tmp";

        /// <summary>
        /// The same JSON as written to disk, as a string (for small objects kept in a store).
        /// </summary>
        public static string SerializeToString(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }

        /// <summary>
        /// An empty or null text gives the type's default (null for a class).
        /// </summary>
        public static T DeserializeFromString<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(json);
        }

        public void SerializeToDiskSafe(object value, string path)
        {
            var tempPath = path + TempSuffix;
            File.WriteAllText(tempPath, JsonConvert.SerializeObject(value, Formatting.Indented), Encoding.UTF8);
            if (File.Exists(path))
            {
                File.Replace(tempPath, path, null);
            }
            else
            {
                File.Move(tempPath, path);
            }
        }

        /// <summary>
        /// A missing target falls back to a temporary file left by an interrupted write, if any;
        /// with neither, or an empty file, the type's default (null for a class) is returned.
        /// </summary>
        public T DeserializeFromDiskSafe<T>(string path)
        {
            var readPath = File.Exists(path) ? path : path + TempSuffix;
            if (!File.Exists(readPath))
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(readPath, Encoding.UTF8));
        }
    }
}
