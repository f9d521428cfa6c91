/*
 * Echoes messages to the console and keeps them in memory until Dump writes the whole log to the
 * upgrade folder, replacing any earlier file. Failures in either step are swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace Lannoto.PhysicalBackup.Upgrade.Helpers
{
    public static class Logger
    {
        private static readonly StringBuilder StringBuilder = new StringBuilder();

        public static void Info(string message)
        {
            try
            {
                Console.WriteLine(message);
                StringBuilder.Append(message + Environment.NewLine);
            }
            catch { }
        }

        public static void Dump()
        {
            try
            {
                File.WriteAllText(Path.Combine(Globals.LannotoUpgradeToolLogPath, Globals.UpgradeLogFileName), StringBuilder.ToString());
            }
            catch { }
        }
    }
}
