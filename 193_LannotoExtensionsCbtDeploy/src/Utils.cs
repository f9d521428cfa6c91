using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using Lannoto.Contracts;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;

namespace Lannoto.Extensions.CbtDeploy
{
    /// <summary>
    /// The notify type to send to the UI
    /// </summary>
    public enum NotifyType
    {
        /// <summary>
        /// Write notify type
        /// </summary>
        Write,
    }

    /// <summary>
    /// Extension utilities.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Sub agent service executable name
        /// </summary>
        public const string ServiceSubAgent = "Lannoto.SubAgent.exe";

        /// <summary>
        /// Factory Provider
        /// </summary>
        private static readonly IProviderFactory FactoryProvider = new ProviderFactory();

        /// <summary>
        /// The function determines whether service is running or not
        /// </summary>
        /// <param name="serviceName">Service name, for which status should be determined.</param>
        /// <param name="log">Logging provider.</param>
        /// <returns>
        /// True - if service is running right now, false - otherwise.
        /// </returns>
        internal static bool IsServiceRunning(string serviceName, ILogProvider log)
        {
            try
            {
                // The name match is exact and case-sensitive against ServiceName, not DisplayName,
                // so a display name or different casing reports the service as not installed.
                ServiceController service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);
                bool isRunning;

                // A missing service is reported as not running rather than as an error, so callers
                // cannot tell "stopped" from "not installed" by the return value.
                if (service == null)
                {
                    isRunning = false;
                    log.Trace("IsServiceRunning", "Service: " + serviceName + ", not installed");
                }
                else
                {
                    isRunning = (service.Status == ServiceControllerStatus.Running);
                }

                log.Trace("IsServiceRunning", "Service: " + serviceName + ", " + isRunning);
                return isRunning;
            }
            catch (Exception e)
            {
                // Every failure is rethrown wrapped with the service name, so callers always get a
                // plain Exception whose InnerException holds the original.
                Exception exc = new Exception("IsServiceRunning: " + serviceName, e);
                log.Trace("IsServiceRunning", "EXCEPTION: " + exc);
                throw exc;
            }
        }

        /// <summary>
        /// The function stops specified service
        /// </summary>
        /// <param name="serviceName">Sevice name to be stopped.</param>
        /// <param name="log">Logging provider.</param>
        internal static void StopService(string serviceName, ILogProvider log)
        {
            try
            {
                log.Trace("StopService", "Stopping " + serviceName);
                IWindowsServiceProvider windowsServiceProvider = FactoryProvider.WindowsServiceProvider;
                // The running check makes stopping an already stopped service a no-op instead of
                // an error.
                if (windowsServiceProvider.IsServiceRunning(serviceName))
                {
                    // The start and stop paths pass the same 120000 wait value, so changing one
                    // without the other makes them behave unevenly.
                    windowsServiceProvider.StopService(serviceName, 120000);
                }
            }
            catch (Exception e)
            {
                Exception exc = new Exception("StopService: " + serviceName, e);
                log.Trace("StopService", "EXCEPTION: " + exc);
                throw exc;
            }
        }

        /// <summary>
        /// The function starts specified service
        /// </summary>
        /// <param name="serviceName">Sevice name to be started.</param>
        /// <param name="log">Logging provider.</param>
        internal static void StartService(string serviceName, ILogProvider log)
        {
            try
            {
                log.Trace("StartService", "Starting " + serviceName);
                IWindowsServiceProvider windowsServiceProvider = FactoryProvider.WindowsServiceProvider;
                // Starting a service that is already running is skipped, so calling this twice is
                // harmless.
                if (!windowsServiceProvider.IsServiceRunning(serviceName))
                {
                    windowsServiceProvider.StartService(serviceName, 120000);
                }
            }
            catch (Exception e)
            {
                Exception exc = new Exception("StartService: " + serviceName, e);
                log.Trace("StartService", "EXCEPTION: " + exc);
                throw exc;
            }
        }

        /// <summary>
        /// The function reads user input for contact email address
        /// </summary>
        /// <returns>Contact email address, which has been written to console</returns>
        /// <exception cref="System.Exception">Contact Email is null or empty, or reading the console failed</exception>
        internal static string GetContactEmail()
        {
            try
            {
                Console.WriteLine("Enter contact email address:");
                // ReadLine returns null when input is redirected and has ended, which is caught by
                // the check below along with an empty line. Whitespace-only input is accepted as
                // is.
                string contactEmail = Console.ReadLine();

                if (string.IsNullOrEmpty(contactEmail))
                {
                    // This ArgumentException is caught just below and wrapped, so callers see a
                    // plain Exception and never an ArgumentException.
                    throw new ArgumentException("Contact Email is null or empty");
                }

                return contactEmail;
            }
            catch (Exception e)
            {
                Exception exc = new Exception("GetContactEmail", e);
                throw exc;
            }
        }

        /// <summary>
        /// The function creates override file, so the driver can be installed
        /// </summary>
        /// <param name="overridePath">Override folder path.</param>
        /// <param name="contactEmail">Contact email, which would be written into override file</param>
        /// <param name="log">Logging provider.</param>
        internal static void CreateOverrideFile(string overridePath, string contactEmail, ILogProvider log)
        {
            try
            {
                log.Trace("CreateOverrideFile", "Override path: " + overridePath);

                // Create folder if needed
                if (!Directory.Exists(overridePath))
                {
                    log.Trace("CreateOverrideFile", "Creating folder: " + overridePath);
                    Directory.CreateDirectory(overridePath);
                }

                // Create file
                string overrideFile = Path.Combine(overridePath, FileAndFolderNames.OverrideFileCbt);
                // File.CreateText would overwrite anyway. The explicit delete makes the
                // replacement show up in the log.
                if (File.Exists(overrideFile))
                {
                    log.Trace("CreateOverrideFile", "Deleting previous override file: " + overrideFile);
                    File.Delete(overrideFile);
                }

                log.Trace("CreateOverrideFile", "Creating new override file: " + overrideFile);
                // The file has two lines: the contact email first, then the allowcluster keyword.
                // Whatever reads the file depends on this order.
                using (TextWriter txtWriter = File.CreateText(overrideFile))
                {
                    log.Trace("CreateOverrideFile", "Writing contact email: " + contactEmail);

                    // Contact email.
                    txtWriter.WriteLine(contactEmail);

                    log.Trace("CreateOverrideFile", "Writing allowcluster keyword");

                    // Always allow cluster configuration
                    txtWriter.WriteLine("allowcluster");
                }
            }
            catch (Exception e)
            {
                Exception exc = new Exception("CreateOverrideFile", e);
                log.Trace("CreateOverrideFile", "EXCEPTION: " + e.Message);
                log.Trace("CreateOverrideFile", e);
                throw exc;
            }
        }

        /// <summary>
        /// The function deletes override file, so the driver can be deleted
        /// </summary>
        /// <param name="overridePath">Override folder path.</param>
        /// <param name="log">Logging provider.</param>
        internal static void DeleteOverrideFile(string overridePath, ILogProvider log)
        {
            try
            {
                log.Trace("DeleteOverrideFile", "Override path: " + overridePath);

                // Delete file
                string overrideFile = Path.Combine(overridePath, FileAndFolderNames.OverrideFileCbt);
                if (File.Exists(overrideFile))
                {
                    log.Trace("DeleteOverrideFile", "Deleting override file: " + overrideFile);
                    File.Delete(overrideFile);
                }
                else
                {
                    log.Trace("DeleteOverrideFile", "Override file not found: " + overrideFile);
                }

                // The folder is removed only when no files remain, so other marker files kept in
                // it, such as the reinstall blocker, keep the folder alive.
                if (Directory.Exists(overridePath))
                {
                    if (!Directory.GetFiles(overridePath).Any())
                    {
                        log.Trace("DeleteOverrideFile", "Override folder is empty, deleting: " + overridePath);
                        Directory.Delete(overridePath);
                    }
                }
                else
                {
                    log.Trace("DeleteOverrideFile", "Override folder does not exist: " + overridePath);
                }
            }
            catch (Exception e)
            {
                Exception exc = new Exception("DeleteOverrideFile", e);
                log.Trace("DeleteOverrideFile", "EXCEPTION: " + e.Message);
                log.Trace("DeleteOverrideFile", e);
                throw exc;
            }
        }

        /// <summary>
        /// The function obtains driver version from the disk
        /// </summary>
        /// <param name="driverName">Driver whose version is required, for e.g. Lannoto.FileFilter3.sys</param>
        /// <param name="log">Logging provider.</param>
        /// <param name="versionForCompare">Version as Major followed by Minor, Build and Private, each padded to three digits</param>
        /// <param name="versionInfo">Version in format: Major.Minor.Build.Private</param>
        /// <exception cref="System.Exception">Got exception while obtaining version info</exception>
        internal static void GetDriverVersionOnDisk(string driverName, ILogProvider log, out string versionForCompare, out string versionInfo)
        {
            // Get the path to the current executing folder
            string filePath = Assembly.GetExecutingAssembly().CodeBase;
            // CodeBase is a file URI. UriBuilder plus UnescapeDataString turns it into a local
            // path and decodes escapes such as %20 for spaces. CodeBase is used because it points
            // at the original location even when the assembly is shadow-copied.
            UriBuilder uri = new UriBuilder(filePath);

            // Remove the file:// and convert the Uri format to normal Local path.
            string path = Uri.UnescapeDataString(uri.Path);

            // Get the driver path based on the directory the code is in.
            string driverPath = Path.Combine(Path.GetDirectoryName(path), driverName);

            // The driver file is expected next to this assembly. If it is absent, GetVersionInfo
            // throws, and that exception is not wrapped here.
            log.Trace("Utils.GetDriverVersionOnDisk", "Driver path: " + driverPath);

            // Path to driver on disk to determine version.
            FileVersionInfo driverFileVersion = FileVersionInfo.GetVersionInfo(driverPath);

            versionInfo =
                driverFileVersion.FileMajorPart + "." +
                driverFileVersion.FileMinorPart + "." +
                driverFileVersion.FileBuildPart + "." +
                driverFileVersion.FilePrivatePart;

            // NOTE: Format D3 pads each part with leading zeros to three digits, for e.g. "1003000000" - for version 1.3.0.0
            versionForCompare =
                driverFileVersion.FileMajorPart.ToString() +
                driverFileVersion.FileMinorPart.ToString("D3") +
                driverFileVersion.FileBuildPart.ToString("D3") +
                driverFileVersion.FilePrivatePart.ToString("D3");

            log.Trace("Utils.GetDriverVersionOnDisk", "Version: " + versionInfo);
        }

        /// <summary>
        /// The function reads user input from the console until one of the valid options is pressed
        /// </summary>
        /// <param name="options">Options, of which one is required to be pressed to exit reading console input function</param>
        /// <returns>Returns the option pressed by the user</returns>
        /// <exception cref="System.Exception">Got exception while reading keyboard input</exception>
        internal static string WaitForUserKeyInput(string options)
        {
            // There's a difference between OemKeyValues, so OemKeyValues aren't used
            string key;
            do
            {
                // ReadKey(true) keeps the key from echoing, and the accepted key is echoed once
                // below. ToUpper uses the current culture, so options must be given in upper case.
                // Contains is a substring test, and an empty options string makes this loop never
                // end.
                key = Console.ReadKey(true).KeyChar.ToString(CultureInfo.InvariantCulture).ToUpper();
            } while (!options.Contains(key));
            
            Console.WriteLine(key);
            return key;
        }

        /// <summary>
        /// Checking for minimum os version: SERVER2012 (Windows 8 ): 6.2
        /// </summary>
        /// <param name="log">Logging provider.</param>
        internal static bool IsOsVersionCompatible(ILogProvider log)
        {
            log.Trace("IsOSVersionCompatible", "OSVersion: " + Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor);

            // Versions 6.2 and higher pass. Processes without a compatibility manifest see 6.2
            // even on later Windows versions, which still passes this check.
            if (Environment.OSVersion.Version.Major > 6 ||
                (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 2))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The function determines, whether driver altitude is available for installation
        /// </summary>
        /// <param name="altitudeToCheck">Altitude which should be checked.</param>
        /// <param name="log">Logging provider.</param>
        /// <returns>
        /// True - if altitude is not taken by any other minifilter driver.
        /// </returns>
        /// <exception cref="System.Exception">Thrown in case if something goes wrong</exception>
        internal static bool IsDriverAltitudeAvailable(int altitudeToCheck, ILogProvider log)
        {
            try
            {
                // The same value sets the StringBuilder capacity and is passed as the buffer size,
                // so both must change together.
                int bufferSize = 3072;
                StringBuilder drivers = new StringBuilder(bufferSize);

                log.Trace("IsDriverAltitudeAvailable", "Checking altitude " + altitudeToCheck);

                bool isDriverAltitudeAvailable = FilterToolsWrapper.IsDriverAltitudeAvailable(altitudeToCheck, drivers, bufferSize);

                log.Trace("IsDriverAltitudeAvailable", "Altitude available? : " + isDriverAltitudeAvailable);
                // The drivers list is filled by the wrapper call above and is logged for diagnosis
                // whether or not the altitude is free.
                log.Trace("IsDriverAltitudeAvailable", "List of all installed minifilter drivers: " + drivers);

                return isDriverAltitudeAvailable;
            }
            catch (Exception e)
            {
                log.Trace("IsDriverAltitudeAvailable", "Exception: " + e.Message);

                Exception exc = new Exception("Failed to check for driver altitude", e);
                throw exc;
            }
        }

        /// <summary>
        /// Prompts admin for activation code
        /// </summary>
        /// <param name="log">Logging provider.</param>
        /// <returns>True if code entered matches (enablecbt3107), otherwise false</returns>
        public static bool VerifyActivationCode(ILogProvider log)
        {
            Console.WriteLine("Enter verification code: ");
            string enteredCode = Console.ReadLine();
            // string.Equals here is an ordinal, case-sensitive comparison. A null from ReadLine
            // never matches, and surrounding spaces make the code fail.
            if (string.Equals(enteredCode, "enablecbt3107"))
            {
                log.Trace("VerifyActivationCode", "Matches");
                return true;
            }

            Console.WriteLine("Wrong code. Please contact Lannoto Support for more information.");
            log.Trace("VerifyActivationCode", "No match: " + enteredCode);
            return false;
        }

        /// <summary>
        /// The function creates override file, so the driver can not be reinstalled because of BiosUUID mismatch
        /// </summary>
        /// <param name="overridePath">Override folder path.</param>
        /// <param name="log">Logging provider.</param>
        internal static void CreateOverrideFileToPreventReinstall(string overridePath, ILogProvider log)
        {
            try
            {
                log.Trace("CreateOverrideFileToPreventReinstall", "Override path: " + overridePath);

                // Create folder if needed
                if (!Directory.Exists(overridePath))
                {
                    log.Trace("CreateOverrideFileToPreventReinstall", "Creating folder: " + overridePath);
                    Directory.CreateDirectory(overridePath);
                }

                // Create file
                string overrideFile = Path.Combine(overridePath, FileAndFolderNames.PreventCbtDriverReinstall);
                // An existing marker is left untouched. Only the file's presence matters, so this
                // method can be called repeatedly.
                if (File.Exists(overrideFile))
                {
                    log.Trace("CreateOverrideFileToPreventReinstall", "Override file exists already: " + overrideFile);
                    return;
                }
                
                log.Trace("CreateOverrideFileToPreventReinstall", "Creating new override file: " + overrideFile);
                // An empty file is enough. Disposing the writer at once closes the handle so the
                // marker can later be deleted.
                using (File.CreateText(overrideFile))
                {
                    // We don't need to write anything into the file
                }
            }
            catch (Exception e)
            {
                Exception exc = new Exception("CreateOverrideFileToPreventReinstall", e);
                log.Trace("CreateOverrideFileToPreventReinstall", "EXCEPTION: " + e.Message);
                log.Trace("CreateOverrideFileToPreventReinstall", e);
                throw exc;
            }
        }

        /// <summary>
        /// The function deletes override file, so the driver can be reinstalled
        /// </summary>
        /// <param name="overridePath">Override folder path.</param>
        /// <param name="log">Logging provider.</param>
        internal static void DeleteOverrideFileToAllowAutoReinstall(string overridePath, ILogProvider log)
        {
            try
            {
                // Delete file
                string overrideFile = Path.Combine(overridePath, FileAndFolderNames.PreventCbtDriverReinstall);
                // Unlike DeleteOverrideFile, this leaves the folder in place even when it becomes
                // empty.
                if (File.Exists(overrideFile))
                {
                    log.Trace("DeleteOverrideFileToAllowAutoReinstall", "Override file exists, deleting " + overrideFile);
                    File.Delete(overrideFile);
                    log.Trace("DeleteOverrideFileToAllowAutoReinstall", "Deleted");
                }
                else
                {
                    log.Trace("DeleteOverrideFileToAllowAutoReinstall", "Override file does not exist, nothing to delete: " +
                        overrideFile);
                }
            }
            catch (Exception e)
            {
                // The message is logged and the exception is also logged in full before being
                // rethrown wrapped, matching the other override-file helpers.
                Exception exc = new Exception("DeleteOverrideFileToAllowAutoReinstall", e);
                log.Trace("DeleteOverrideFileToAllowAutoReinstall", "EXCEPTION: " + e.Message);
                log.Trace("DeleteOverrideFileToAllowAutoReinstall", e);
                throw exc;
            }
        }
    }
}
