/*
 * Holds optional operation overrides read from a JSON file, with a timeout counted in hours.
 */
namespace Lannoto.Providers.ControllersV7.Helpers
{
    using System.Runtime.Serialization;
    using System.Text;

    using Lannoto.Base.IO;
    using Lannoto.Base.Utilities.DataSerializers;
    using Lannoto.Contracts.Interfaces.Logging;

    [DataContract]
    public class RdfOverrides : ILoggable
    {
        [DataMember]
        public const string OverrideFileName = "RdfOverride.txt";

        /// <summary>
        /// Values are in hours.
        /// </summary>
        [DataMember]
        public int OperationTimeout { get; set; }

        /// <summary>
        /// Returns null when the file is absent, so callers must treat null as no overrides.
        /// </summary>
        public static RdfOverrides DeSerialize(string path)
        {
            if (FileOp.Exists(path))
            {
                var serz = new JsonSerializer();
                return serz.DeserializeFromDisk<RdfOverrides>(path);
            }

            return null;
        }

        public void LogTo(StringBuilder builder)
        {
            // Appends a single tab-indented line that gives the timeout in hours.
            builder.AppendLine(string.Format("\tOperation Timeout in {0} Hours", this.OperationTimeout));
        }
    }
}
