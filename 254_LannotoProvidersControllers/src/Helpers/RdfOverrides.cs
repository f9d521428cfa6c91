/*
 * Loads optional timeout override settings from a file through the JsonSerializer and writes them
 * into log text as an ILoggable.
 */
using System.Runtime.Serialization;
using System.Text;
using static Lannoto.Base.Constants;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Controllers.Helpers
{
    [DataContract]
    public class RdfOverrides : ILoggable
    {
        #region [ Properties ]

        [DataMember] public const string OverrideFileName = "RdfOverride.txt";
        [DataMember] public int OperationTimeout { get; set; }

        #endregion

        #region [ Methods ]

        public static RdfOverrides DeSerialize(string path)
        {
            // A missing file gives null rather than an exception, so callers must check the
            // result.
            if (FileOp.Exists(path))
            {
                return new JsonSerializer().DeserializeFromDisk<RdfOverrides>(path);
            }

            return null;
        }

        #endregion

        #region ILoggable implementation
        public void LogTo(StringBuilder builder)
        {
            // The value is reported in hours, so 2 logs a tab-indented "Operation Timeout in 2
            // Hours".
            builder.AppendLine($"\tOperation Timeout in {OperationTimeout} Hours");
        }
        #endregion
    }
}
