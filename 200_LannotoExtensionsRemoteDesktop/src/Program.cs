/*
 * Reports through the process exit code whether it runs in a terminal server (Remote Desktop)
 * session: 11 means remote, 12 means local.
 */
using System;
using System.Windows.Forms;

namespace Lannoto.Extensions.RemoteDesktop
{
    internal class Program
    {
        /// <summary>
        /// Main entry point
        /// </summary>
        private static void Main()
        {
            try
            {
                // Evaluate desktop session
                int exitCode = (SystemInformation.TerminalServerSession) ? 11 : 12;
                Environment.Exit(exitCode);
            }
            catch (Exception)
            {
                // Exit code 1 signals that the session check itself failed.
                Environment.Exit(1);
            }
        }
    }
}
