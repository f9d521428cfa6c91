/*
 * Installs, queries and removes a kernel filter driver through the CbFlt callback filter library,
 * and every call is keyed by the ProductName constant. Install sets the static altitude, installs
 * the driver file found in the current working directory, and then writes a SupportedFeatures
 * value under the driver's service registry key. Uninstall first checks that the driver is
 * present, can stop a related service, detaches and disposes the shared static Filter, and then
 * removes the driver. ECBFltError failures are logged with their codes and rethrown wrapped in a
 * plain Exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using CbFlt;
using Microsoft.Win32;

namespace Lannoto.Extensions.CbtInstall
{
    public static class CbFilterInstaller
    {
        #region Private Constants

        // Product name - must be unique for everyone using this driver, please do not copy
        const string ProductName = "18189531-48ED-43fc-8582-E8BD2F9AB533";

        // Driver filename path
        private const string DriverFilename = "altcbt.sys";

        // APi Dll file name
        private const string ApiDllFilename = "cbflt3net.dll";
        
        // Default altitude
        // http://msdn.microsoft.com/en-GB/library/ff543124.aspx
        const uint DefaultAltitude = 387320;

        #endregion


        #region Private Static Fields

        // Instance of filter to communication with driver
        static readonly CbFlt.CallbackFilter Filter = new CbFlt.CallbackFilter();

        #endregion


        #region Public API Methods: GetStatus

        public static bool IsInstalled(out string driverInfo)
        {
            bool isInstalled = false;
            int serialNumber = 0, productVersion = 0;
            SERVICE_STATUS status = default(SERVICE_STATUS);

            try
            {
                CbFlt.CallbackFilter.GetDriverStatus(ProductName, ref isInstalled, ref productVersion, ref serialNumber, ref status);

                if (isInstalled)
                {
                    driverInfo = string.Format("{0}.{1}.{2}.{3}", productVersion >> 16, productVersion & 0xFFFF, serialNumber >> 16, serialNumber & 0xFFFF);
                }
                else
                {
                    driverInfo = string.Empty;
                }
            }
            catch (Exception)
            {
                // rethrow for caller to handle error
                throw;
            }

            return isInstalled;
        }

        /// <summary>
        /// Same result and driverInfo as IsInstalled; any exception from the status query reaches
        /// the caller directly.
        /// </summary>
        public static bool GetStatus(out string driverInfo)
        {
            bool isInstalled = false;
            int serialNumber = 0, productVersion = 0;
            SERVICE_STATUS status = default(SERVICE_STATUS);

            CbFlt.CallbackFilter.GetDriverStatus(ProductName, ref isInstalled, ref productVersion, ref serialNumber, ref status);

            if (isInstalled)
            {
                driverInfo = string.Format("{0}.{1}.{2}.{3}", productVersion >> 16, productVersion & 0xFFFF, serialNumber >> 16, serialNumber & 0xFFFF);
            }
            else
            {
                driverInfo = string.Empty;
            }

            return isInstalled;
        }
        
        #endregion

        #region "Methods"
        
        /// <summary>
        /// Takes the key name from the driver file name without its extension, so "altcbt.sys" maps
        /// to SYSTEM\CurrentControlSet\Services\altcbt under HKLM, and writes the DWORD
        /// SupportedFeatures there. The key must already exist after installation; a null open
        /// result throws a NullReferenceException carrying the path in Data["regkey"].
        /// </summary>
        private static void AddODXRegistryKey(string driverFilename, TextWriter writer)
        {
            //HKEY_LOCAL_MACHINE
            //      SYSTEM
            //         CurrentControlSet
            //            Services
            //                Altcbt<- this is the key to edit
            //    DWORD (32bit)
            //    SupportedFeatures    3
            string regkeyPath = @"SYSTEM\CurrentControlSet\Services\" + Path.GetFileNameWithoutExtension(driverFilename);
            Utils.Log("Adding regkeyPath: " + regkeyPath, writer);
            RegistryKey key = Registry.LocalMachine.OpenSubKey(regkeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (key == null)
            {
                NullReferenceException exception = new NullReferenceException("Driver registry key not found");
                exception.Data["regkey"] = regkeyPath;
                throw exception;
            }

            Utils.Log("Setting keyName: SupportedFeatures", writer);
            Utils.Log("Setting keyValue: " + 3, writer);
            //set supported features
            key.SetValue("SupportedFeatures", 3, RegistryValueKind.DWord);

            //close the registry key
            Registry.LocalMachine.Close();
        }

        #endregion


        #region Public Driver Methods: Install/Uninstall/CheckMatch

        /// <summary>
        /// The driver comes from the working directory rather than the executable's folder, so the
        /// process must start where altcbt.sys lives. The altitude must be set before
        /// InstallDriverEx, and the registry value is written only when the install did not throw.
        /// </summary>
        public static void InstallDriver(ref bool reboot, TextWriter writer)
        {
            try
            {
                string driverfile = Path.Combine(Directory.GetCurrentDirectory(), DriverFilename);

                // install driver using defaults
                CbFlt.CallbackFilter.Altitude = DefaultAltitude;

                Utils.Log("Installing driver: " + driverfile, writer);
                Utils.Log("Altitude: " + DefaultAltitude, writer);

                // Install driver, reports whether a reboot is required
                CbFlt.CallbackFilter.InstallDriverEx(driverfile, ProductName, CbFltFilterMode.Normal, ref reboot);

                Utils.Log("Installed", writer);
                Utils.Log("Reboot required: " + reboot, writer);

                AddODXRegistryKey(driverfile, writer);

                Utils.Log("Completed installation", writer);
            }
            catch (ECBFltError ex)
            {
                Utils.Log("Exception in InstallDriver: " + ex.ErrorCode + ";" + ex.Message + ";" + ex.NativeErrorCode, writer);
                throw new Exception("ECBFltError", ex);
            }
            catch (Exception ex)
            {
                Utils.Log("Exception: " + ex.Message, writer);
                throw;
            }
        }

        /// <summary>
        /// Returns false, changing nothing, when the driver is not installed, and true after
        /// removal. The order is fixed: optional service stop, then detach if active, then dispose
        /// when flagged, then uninstall. disposeRequired is cleared after disposing so a reused
        /// flag cannot trigger a second dispose.
        /// </summary>
        public static bool UninstallDriver(ref bool rebootRequired, ref bool disposeRequired, bool stopService, TextWriter writer)
        {
            try
            {
                // See if the driver is already installed
                string driverInfo;
                if (!IsInstalled(out driverInfo))
                {
                    Utils.Log("Filter not installed, cannot uninstall", writer);
                    return false;
                }

                if (stopService)
                {
                    Utils.Log("Stopping service..", writer);
                    Utils.StopSubagentServiceIfRunning(writer);
                }

                if (Filter.Active)
                {
                    Utils.Log("Detaching", writer);

                    // Detach the driver
                    Filter.DetachFilter();

                    // Wait for the dispose to be called
                    var timeout = 0;
                    // Polls once a second and sleeps at most 20 times, because timeout passes the
                    // check only from 0 to 19, so the wait is about 20 seconds; it exits early as
                    // soon as the filter is inactive.
                    while (Filter.Active && timeout++ < 20)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }

                    // Still active after the wait aborts before the uninstall call, which leaves
                    // the driver installed.
                    if (Filter.Active)
                        throw new Exception("Timed out while attempting to detach");

                    Utils.Log("Detached", writer);
                }

                if (disposeRequired)
                {
                    Utils.Log("Disposing...", writer);

                    // Dispose of object
                    Filter.Dispose();
                    disposeRequired = false;

                    Utils.Log("Disposed", writer);
                }

                Utils.Log("Uninstalling...", writer);

                // Uninstall driver, reports whether a reboot is required
                CbFlt.CallbackFilter.UninstallDriver(ProductName, ref rebootRequired);

                Utils.Log("Uninstalled", writer);

                return true;
            }
            catch (ECBFltError ex)
            {
                Utils.Log("Exception in UninstallDriver: " + ex.ErrorCode + ";" + ex.Message + ";" + ex.NativeErrorCode, writer);
                throw new Exception("ECBFltError", ex);
            }
            catch (Exception ex)
            {
                Utils.Log("Exception: " + ex.Message, writer);
                throw;
            }
        }

        public static bool CheckDriverMatchesApi(string driverVersion)
        {
            try
            {
                // Compare driver and API
                var dll = Path.Combine(Directory.GetCurrentDirectory(), ApiDllFilename);
                var apiVersion = FileVersionInfo.GetVersionInfo(dll);

                var match = string.Format("{0}.{1}.{2}.", apiVersion.FileMajorPart, apiVersion.FileMinorPart, apiVersion.FileBuildPart);

                return driverVersion.StartsWith(match);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion
    }
}
