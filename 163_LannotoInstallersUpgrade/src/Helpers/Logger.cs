/*
 * Writes each message to the console and keeps a copy in memory. Dump writes the accumulated text
 * to UpgradeLogPath, replacing the file. Both methods swallow every exception, so logging never
 * interrupts the upgrade.
 */
using System;
using System.IO;
using System.Text;

namespace Lannoto.Installers.Upgrade.Helpers
{
    public static class Logger
    {
        private static readonly StringBuilder StringBuilder = new StringBuilder();

        public static void Log(string message)
        {
            try
            {
                Console.Write(message);
                // Nothing is cleared after Dump, so a second Dump rewrites the full log.
                StringBuilder.Append(message);
            }
            catch { }
        }

        public static void Dump()
        {
            try
            {
                File.WriteAllText(Globals.UpgradeLogPath, StringBuilder.ToString());
            }
            catch { }
        }
    }
}
