/*
 * Holds dark and light theme usage counters in one shared static instance.
 */
namespace Lannoto.Providers.Metrics.Contracts
{
    public class ThemeUsage
    {
        public ulong DarkMode;
        public ulong LightMode;

        private ThemeUsage() { }

        public static ThemeUsage Instance = new ThemeUsage();
    }
}
