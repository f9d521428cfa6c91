/*
 * Command-line entry point that appends a timestamped log in a fixed ProgramData folder and
 * dispatches to the installer. /install installs the driver, and /uninstall removes it, first
 * stopping the related service when /stopservice follows. Commands are matched case-insensitively.
 */
using System;
using System.IO;
using CbFlt;

namespace Lannoto.Extensions.CbtInstall
{
    class Program
    {
        #region Private Constants

        private const string CmdInstall = "/install";
        private const string CmdUninstall = "/uninstall";

        private const string CmdStopService = "/stopservice";

        #endregion


        #region Private Constants

        // Private constants
        private const string LogFileName = "GalraNia.log";
        private const string LogFolder = @"C:\ProgramData\Lannoto\LannotoBackupProfile\Logs";

        #endregion


        #region Main Entry Point

        /// <summary>
        /// Returns 0 for no arguments, an unknown command or success, and -1 when an exception
        /// escapes, after logging its message. The using block disposes the writer on every path,
        /// early returns included.
        /// </summary>
        static int Main(string[] args)
        {
            // Create log location
            if (!Directory.Exists(LogFolder))
            {
                Directory.CreateDirectory(LogFolder);
            }

            using (StreamWriter writer = File.AppendText(Path.Combine(LogFolder, LogFileName)))
            {
                try
                {
                    Utils.Log("----------", writer);
                    if (args.Length <= 0)
                    {
                        Utils.Log("No arguments", writer);
                        return 0;
                    }

                    bool reboot = false;
                    // Starts true so an uninstall also disposes the shared filter object.
                    bool dispose = true;


                    var cmd = args[0];
                    Utils.Log("Command: " + cmd, writer);

                    if (string.Compare(cmd, CmdInstall, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        CbFilterInstaller.InstallDriver(ref reboot, writer);
                    }
                    else if (string.Compare(cmd, CmdUninstall, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        var stopService = false;
                        // The stop flag is read only when there are exactly two arguments; with
                        // more arguments it stays false.
                        if (args.Length == 2)
                        {
                            stopService = string.Compare(args[1], CmdStopService, StringComparison.OrdinalIgnoreCase) == 0;
                        }

                        Utils.Log("StopService: " + stopService, writer);
                        CbFilterInstaller.UninstallDriver(ref reboot, ref dispose, stopService, writer);
                    }
                    else
                    {
                        Utils.Log("Unknown argument", writer);
                    }

                    return 0;
                }
                catch (Exception ex)
                {
                    Utils.Log("Exception: " + ex.Message, writer);
                    return -1;
                }
            }

        }

        #endregion
    }
}
