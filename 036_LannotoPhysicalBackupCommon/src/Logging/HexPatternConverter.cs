using System.IO;
using log4net.Core;
using log4net.Layout.Pattern;

namespace Lannoto.PhysicalBackup.Common.Logging
{
    /// <summary>
    /// Prints a numeric thread name as four or more upper-case hex digits ("001A"); a named thread
    /// is printed unchanged.
    /// </summary>
    public sealed class HexPatternConverter : PatternLayoutConverter
    {
        protected override void Convert(TextWriter writer, LoggingEvent loggingEvent)
        {
            if (long.TryParse(loggingEvent.ThreadName, out long result))
            {
                writer.Write(result.ToString("X4"));
            }
            else
            {
                writer.Write(loggingEvent.ThreadName);
            }
        }
    }
}
