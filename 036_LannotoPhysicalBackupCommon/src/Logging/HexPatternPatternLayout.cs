using log4net.Layout;
using log4net.Util;

namespace Lannoto.PhysicalBackup.Common.Logging
{
    /// <summary>
    /// Pattern layout that adds a "hex_thread" conversion, so a pattern can print the thread name
    /// as hexadecimal.
    /// </summary>
    public class HexPatternPatternLayout : PatternLayout
    {
        public HexPatternPatternLayout()
        {
            this.AddConverter(new ConverterInfo
            {
                Name = "hex_thread",
                Type = typeof(HexPatternConverter)
            });
        }
    }
}
