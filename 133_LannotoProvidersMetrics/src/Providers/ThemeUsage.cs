/*
 * Holds process-wide dark and light theme counters that are read into each VmBackup payload.
 */
namespace Lannoto.Providers.Metrics.Providers
{
    public class ThemeUsage
    {
        public ulong DarkMode;
        public ulong LightMode;

        private ThemeUsage() {}

        public static ThemeUsage Instance = new ThemeUsage();
    }
}
