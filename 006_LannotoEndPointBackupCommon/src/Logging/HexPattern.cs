/*
 * Adds a hex_thread token to log4net pattern layouts that prints numeric thread names in
 * hexadecimal and other thread names unchanged. LannotoLogger uses HexPatternPatternLayout for
 * both its file and console patterns.
 */
using System.IO;
using log4net.Core;
using log4net.Layout;
using log4net.Layout.Pattern;
using log4net.Util;

namespace Lannoto.EndPointBackup.Common.Logging
{
    public class HexPatternPatternLayout : PatternLayout
    {
        public HexPatternPatternLayout()
        {
            // The converter is registered in the constructor, so it is in place before any
            // ConversionPattern set afterwards is parsed.
            this.AddConverter(new ConverterInfo
            {
                Name = "hex_thread",
                Type = typeof( HexPatternConverter )
            });
        }
    }


    public sealed class HexPatternConverter : PatternLayoutConverter
    {
        protected override void Convert(TextWriter writer, LoggingEvent loggingEvent)
        {
            // For example, thread name 26 prints as 001A. X4 pads to at least four digits, but
            // 70000 prints in full as 11170. Named threads fail the parse and print as they are.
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
