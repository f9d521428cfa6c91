/*
 * Console deployment tool that installs, repairs, upgrades or uninstalls the CBT minifilter driver
 * shipped next to the executable, working through CbFilterWrapper and Utils. Deploy checks
 * activation and OS version, records whether the service was running, reads an optional /altitude
 * argument, then compares the installed driver's version with the on-disk file and prompts for an
 * action. The service is stopped just before any driver change and restarted in Deploy's finally
 * block if it was running at start. Install and uninstall errors are reported and logged inside
 * their own methods rather than passed up.
 */
namespace Lannoto.Extensions.CbtDeploy
{
    #region Imports

    using System;
    using System.IO;
    using System.Reflection;
    using System.ServiceProcess;

    using Lannoto.Contracts;
    using Lannoto.Contracts.Interfaces.Logging;

    #endregion

    /// <summary>
    /// Program entry class for managing CBT driver
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Used when no /altitude argument is given; it is kept as a string and converted only
        /// where the driver is installed.
        /// </summary>
        private const string DefaultAltitude = "387320";
        /// <summary>
        /// Driver file name, looked up beside the executable for install and passed to Utils to
        /// read the on-disk version.
        /// </summary>
        private const string DriverName = "altcbt.sys";
        /// <summary>
        /// Compared case-insensitively, and only against args[0].
        /// </summary>
        private const string CmdCustomAltitude = "/altitude";

        /// <summary>
        /// Any exception that escapes Deploy is reduced to its message; the final ReadKey keeps the
        /// output visible.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                Deploy(args);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            Console.WriteLine("Press any key to exit.");
            Console.ReadKey();
        }

        private static void Deploy(string[] args)
        {
            // Setup
            IProviderFactory factory = new ProviderFactory();

            ILogProvider logging = factory.DefaultLogger;

            // Must come before any CbFilterWrapper call, because every wrapper method logs through
            // this provider.
            CbFilterWrapper.SetLogging(logging);

            logging.Trace("Main", "*** CbtDeploy - started ***");

            // Returns without output from this method when activation fails; nothing has been
            // changed yet, so no service restart is needed.
            if (!Utils.VerifyActivationCode(logging))
            {
                return;
            }

            // Declared outside both try blocks so the finally block below can restart the service
            // only if it was running when the tool started.
            var isServiceRunningOnStart = false;

            // Get OS version for Client OS check
            try
            {
                // A failure in the OS check or the service check aborts here, before any driver
                // change.
                if (!Utils.IsOsVersionCompatible(logging))
                {
                    Console.WriteLine("\nLannoto CBT can only be deployed on Microsoft Windows 2012 or newer operating systems.\n");
                    Console.WriteLine("\nPlease contact Lannoto Support for more information.\n");
                    return;
                }

                // Check if Service is running
                isServiceRunningOnStart = Utils.IsServiceRunning("Lannoto.SubAgent.exe", logging);
            }
            catch (Exception ex)
            {
                logging.Trace("Main", "EXCEPTION: " + ex.Message);
                logging.Trace("Main", ex);
                Console.WriteLine("Error: " + ex.Message);

                if (ex.InnerException != null)
                {
                    Console.WriteLine("Error: " + ex.InnerException.Message);
                }

                Console.WriteLine("\nPlease contact Lannoto Support for more information.\n");
                return;
            }

            try
            {
                Console.WriteLine("\n");

                var customAltitude = string.Empty;

                // Only a bare /altitude with no value stops here; because the return is inside the
                // try, the finally block still runs.
                if (!GetCustomAltitude(args, logging, ref customAltitude))
                {
                    return;
                }

                string driverVersionInstalled;
                string driverVersionInstalledForCompare;
                // A true result means a driver is registered and both version strings are filled.
                if (CbFilterWrapper.GetStatus(out driverVersionInstalled, out driverVersionInstalledForCompare))
                {
                    string driverVersionOnDiskForCompare;
                    string driverVersionOnDisk;
                    Utils.GetDriverVersionOnDisk(DriverName, logging, out driverVersionOnDiskForCompare, out driverVersionOnDisk);

                    // Both versions become integers in the same padded form: for example,
                    // installed "2001003010" against on-disk "2001004000" selects the upgrade
                    // path. A non-numeric string throws FormatException, which the catch below
                    // reports.
                    var driverOnDiskFileTootherNumber = Convert.ToUInt64(driverVersionOnDiskForCompare);
                    var driverInstalledTootherNumber = Convert.ToUInt64(driverVersionInstalledForCompare);

                    logging.Trace("Main", "Installed driver version: " + driverVersionInstalled);
                    logging.Trace("Main", "On-disk driver version: " + driverVersionOnDisk);

                    if (driverOnDiskFileTootherNumber > driverInstalledTootherNumber)
                    {
                        // The on-disk driver is newer
                        ConfirmUpgradeOrUninstall(driverVersionInstalled, driverVersionOnDisk, logging, isServiceRunningOnStart, factory, customAltitude);
                    }
                    else
                    {
                        // The on-disk driver is older, or versions are equal
                        ConfirmRepairOrUninstall(driverVersionInstalled, driverVersionOnDisk, logging, isServiceRunningOnStart, factory, customAltitude);
                    }
                }
                else
                {
                    // No driver is registered, so install goes ahead without a prompt.
                    PerformInstallTasks(isServiceRunningOnStart, logging, factory, customAltitude);
                }
            }
            catch (Exception ex)
            {
                logging.Trace("Main", "EXCEPTION: " + ex.Message);
                logging.Trace("Main", ex);
                Console.WriteLine("Error: " + ex.Message);

                if (ex.InnerException != null)
                {
                    Console.WriteLine("Error: " + ex.InnerException.Message);
                }

                Console.WriteLine("\nPlease contact Lannoto Support for more information.\n");
                return;
            }
            finally
            {
                // Runs on success, on error and on the early return above, and restarts the
                // service only if it was running at start. The logger is disposed here, so nothing
                // may log after this block.
                if (isServiceRunningOnStart)
                {
                    Console.WriteLine("Starting Lannoto Service...");
                    Utils.StartService("Lannoto.SubAgent.exe", logging);
                }

                logging.Dispose();
                Console.WriteLine("\nReady\n");
            }
        }

        /// <summary>
        /// Install path for a machine without the driver: stops the service if it was running, then
        /// installs at the custom altitude or at DefaultAltitude.
        /// </summary>
        private static void PerformInstallTasks(
            bool isServiceRunningOnStart,
            ILogProvider logging,
            IProviderFactory factory,
            string customAltitude)
        {
            Console.WriteLine("\nDeploying Lannoto CBT...\n");

            if (isServiceRunningOnStart)
            {
                Console.WriteLine("Stopping Lannoto Service...");
                Utils.StopService("Lannoto.SubAgent.exe", logging);
            }

            //Install driver
            RunInstallTasks(factory, logging, string.IsNullOrEmpty(customAltitude) ? DefaultAltitude : customAltitude);
        }

        /// <summary>
        /// Shows both versions, then asks R or U; the service is stopped only after the answer, so
        /// it keeps running while the prompt waits. Repair is a full uninstall followed by a fresh
        /// install, and uninstall additionally asks about automatic reinstall. The install still
        /// runs after a failed uninstall, because RunUninstallTasks swallows the error.
        /// </summary>
        private static void ConfirmRepairOrUninstall(
            string driverVersionInstalled,
            string driverVersionOnDisk,
            ILogProvider logging,
            bool isServiceRunningOnStart,
            IProviderFactory factory,
            string customAltitude)
        {
            //Driver is currently installed
            Console.WriteLine("Installed driver version: " + driverVersionInstalled);
            Console.WriteLine("On-disk driver version: " + driverVersionOnDisk);

            Console.WriteLine("Do you want to (r)epair the CBT driver installation, or (u)ninstall the CBT driver?");
            var action = Utils.WaitForUserKeyInput("RU");
            logging.Trace("ConfirmRepairOrUninstall", "Repair or uninstall: " + action);

            if (isServiceRunningOnStart)
            {
                Console.WriteLine("Stopping Lannoto Service...");
                Utils.StopService("Lannoto.SubAgent.exe", logging);
            }

            // There is no default branch: any other value leaves the driver untouched, and
            // Deploy's finally block still restarts the service.
            switch (action)
            {
                case "U":
                    // Uninstall
                    RunUninstallTasks(logging, factory);

                    // Prompt if confirm deploy CBT
                    ConfirmAllowReinstall(logging, factory);

                    break;
                case "R":
                    // Repair
                    RunUninstallTasks(logging, factory);

                    // Install driver
                    RunInstallTasks(factory, logging, string.IsNullOrEmpty(customAltitude) ? DefaultAltitude : customAltitude);

                    break;
            }
        }

        /// <summary>
        /// Y deletes the override file under the profile's override folder so the product may
        /// reinstall the driver later; N creates that file to block it. Errors are printed and
        /// logged but never reach the caller.
        /// </summary>
        private static void ConfirmAllowReinstall(ILogProvider logging, IProviderFactory factory)
        {
            try
            {
                Console.WriteLine("Do you want to allow the product to reinstall the CBT driver automatically next time it is required? (Y/N)");
                var action = Utils.WaitForUserKeyInput("YN");
                logging.Trace("ConfirmAllowReinstall", "Allow auto-reinstall: " + action);

                if (action == "Y")
                {
                    Utils.DeleteOverrideFileToAllowAutoReinstall(factory.ProfileFolderProvider.OverrideFolderParent, logging);
                }
                else
                {
                    Utils.CreateOverrideFileToPreventReinstall(factory.ProfileFolderProvider.OverrideFolderParent, logging);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("\nPlease contact Lannoto Support for assistance.\n");
                logging.Trace("ConfirmAllowReinstall", ex.Message);
                logging.Trace("ConfirmAllowReinstall", ex);
            }
        }

        /// <summary>
        /// A failed uninstall, including the verification failure thrown by UninstallDriver, is
        /// printed and logged here and never reaches the calling switch.
        /// </summary>
        private static void RunUninstallTasks(ILogProvider logging, IProviderFactory factory)
        {
            try
            {
                UninstallDriver(factory, logging);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("\nPlease contact Lannoto Support for assistance.\n");
                logging.Trace("RunUninstallTasks", ex.Message);
                logging.Trace("RunUninstallTasks", ex);
            }
        }

        /// <summary>
        /// Same flow as the repair-or-uninstall prompt, but offered only when the on-disk driver is
        /// newer; P uninstalls the old driver before installing the new one.
        /// </summary>
        private static void ConfirmUpgradeOrUninstall(
            string driverVersionInstalled,
            string driverVersionOnDisk,
            ILogProvider logging,
            bool isServiceRunningOnStart,
            IProviderFactory factory,
            string customAltitude)
        {
            //Driver is currently installed
            Console.WriteLine("A newer version of the CBT driver is available:");
            Console.WriteLine("Installed driver version: " + driverVersionInstalled);
            Console.WriteLine("On-disk driver version: " + driverVersionOnDisk);

            Console.WriteLine("Do you want to u(p)grade or (u)ninstall the driver?");
            var action = Utils.WaitForUserKeyInput("PU");
            logging.Trace("ConfirmUpgradeOrUninstall", "Upgrade or uninstall: " + action);

            if (isServiceRunningOnStart)
            {
                Console.WriteLine("Stopping Lannoto Service...");
                Utils.StopService("Lannoto.SubAgent.exe", logging);
            }

            switch (action)
            {
                case "U":
                    // Uninstall
                    RunUninstallTasks(logging, factory);

                    // Prompt if confirm deploy CBT
                    ConfirmAllowReinstall(logging, factory);

                    break;
                case "P":
                    // Perform upgrade tasks

                    // Uninstall the existing driver               
                    RunUninstallTasks(logging, factory);

                    // Install the new driver
                    RunInstallTasks(factory, logging, string.IsNullOrEmpty(customAltitude) ? DefaultAltitude : customAltitude);
                    break;
            }
        }

        /// <summary>
        /// Returns false only when args[0] is /altitude and no value follows it. For example,
        /// "/ALTITUDE 385100" sets customAltitude to "385100"; no arguments, or any other first
        /// argument, leaves it empty, so callers fall back to DefaultAltitude. The value is not
        /// checked for being numeric here.
        /// </summary>
        private static bool GetCustomAltitude(string[] args, ILogProvider logging, ref string customAltitude)
        {
            if (args.Length > 0)
            {
                var arg = args[0];
                if (string.Compare(arg, CmdCustomAltitude, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    if (args.Length < 2)
                    {
                        Console.WriteLine("No valid altitude specified");
                        logging.Trace("Main", "/altitude has no value, exiting");
                        return false;
                    }

                    customAltitude = args[1];
                    logging.Trace("Main", "Custom altitude specified: " + customAltitude);
                }
            }

            return true;
        }

        /// <summary>
        /// Performs the install tasks
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="logging"></param>
        /// <param name="altitude"></param>
        private static void RunInstallTasks(IProviderFactory factory, ILogProvider logging, string altitude)
        {
            var rebootRequired = false;
            try
            {
                Console.WriteLine("Installing driver...");

                var codeBase = Assembly.GetExecutingAssembly().CodeBase;
                var uri = new UriBuilder(codeBase);
                var path = Uri.UnescapeDataString(uri.Path);
                var driverPath = Path.Combine(Path.GetDirectoryName(path), DriverName);
                logging.Trace("RunInstallTasks", "Full driver path: " + driverPath);

                // The altitude is checked for availability before installing; a non-numeric value
                // throws FormatException here and lands in the catch below.
                if (!Utils.IsDriverAltitudeAvailable(Convert.ToInt32(altitude), logging))
                {
                    throw new Exception("The specified driver altitude (" + altitude + ") is not available");
                }

                // Can throw for a library failure or a missing service registry key; the catch
                // below handles both.
                CbFilterWrapper.InstallDriver(driverPath, Convert.ToUInt32(altitude), ref rebootRequired);

                if (rebootRequired)
                {
                    Console.WriteLine("IMPORTANT: The system needs to be restarted to complete the installation of the driver. This should not normally be required.");
                    Console.WriteLine("Please contact Lannoto Support for further assistance.");
                }
            }
            catch (Exception ex)
            {
                // Every install failure ends here and is not rethrown, so callers carry on as if
                // the install had been attempted.
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("\nPlease contact Lannoto Support for assistance.\n");
                logging.Trace("RunInstallTasks", ex.Message);
                logging.Trace("RunInstallTasks", ex);
            }
        }

        /// <summary>
        /// Uninstalls CBT driver
        /// </summary>
        /// <remarks>
        /// Used to perform driver upgrades as well
        /// </remarks>
        /// <param name="factory"></param>
        /// <param name="logging"></param>
        private static void UninstallDriver(IProviderFactory factory, ILogProvider logging)
        {
            Console.WriteLine("\nRemoving Lannoto CBT...\n");

            // Wrap in retry logic as it may fail
            var rebootRequired = false;
            // Starts true and is cleared by the wrapper after the first disposal, so retries do
            // not dispose the filter again.
            var driverNeedsDispose = true;
            // Up to 30 attempts, one second apart. A retry happens only when an exception escapes
            // CbFilterWrapper.UninstallDriver; a false return still reaches the break.
            for (var retryCount = 0; retryCount < 30; retryCount++)
            {
                try
                {
                    logging.Trace("UninstallDriver", "Uninstalling driver...attempt " + retryCount);

                    // Uninstall driver
                    CbFilterWrapper.UninstallDriver(ref rebootRequired, ref driverNeedsDispose);

                    logging.Trace("UninstallDriver", "Uninstalling driver...success");

                    break;
                }
                catch (Exception ex)
                {
                    logging.Trace("UninstallDriver", ex.Message);
                    logging.Trace("UninstallDriver", ex);
                    logging.Trace("UninstallDriver", "Waiting to try again...");
                    System.Threading.Thread.Sleep(1000);
                }
            }

            if (rebootRequired)
            {
                Console.WriteLine("IMPORTANT: The system needs to be restarted to complete the uninstallation of the driver. This should not normally be required.");
                Console.WriteLine("Please contact Lannoto Support for further assistance.");
            }

            // Validate uninstall
            string driverVersionWMI;
            string driverVersionWMIForCompare;
            // Checks the driver status afterwards: a driver still registered after the loop counts
            // as a failed uninstall, whatever the loop reported.
            var driverInstalled = CbFilterWrapper.GetStatus(out driverVersionWMI, out driverVersionWMIForCompare);

            if (driverInstalled)
            {
                logging.Trace("UninstallDriver", "Failed to uninstall driver");
                // Caught by RunUninstallTasks, which prints and logs it.
                throw new Exception("Failed to uninstall driver");
            }
            
            Console.WriteLine("\nUninstalled successfully");
        }
    }
}
