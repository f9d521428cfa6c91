/*
 * Wraps the CbFlt callback filter library so the program can install, query and remove its
 * file-system minifilter driver, and manage write-notification rules on one shared filter
 * instance. SetLogging must run first, because every method traces through the static logger. A
 * typical sequence is Init to register the key, then GetStatus or InstallDriver, then AddRule,
 * which hooks the notification handlers and attaches the filter on first use. DeleteRule,
 * DeleteAllRules and DisplayRules work on the same rule set, and Uninit or UninstallDriver detach
 * and dispose it. Rule changes and the notification handlers share one lock object.
 */
namespace Lannoto.Extensions.CbtDeploy
{
    #region Imports

    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Principal;
    using System.ServiceProcess;
    using System.Text;

    using CbFlt;

    using Lannoto.Contracts.Interfaces.Logging;
    using Microsoft.Win32;

    #endregion

    public static class CbFilterWrapper
    {
        private const string RegKey = "YOUR_CBFLT_REGISTRATION_KEY";

        /// <summary>
        /// Identifies this driver installation to the library; the same value is passed to install,
        /// status and uninstall so they all refer to one driver.
        /// </summary>
        private const string ProductName = "18189531-48ED-43fc-8582-E8BD2F9AB533";

        /// <summary>
        /// One filter instance holds every rule and handler for the process; all the rule methods,
        /// Uninit and UninstallDriver act on it.
        /// </summary>
        private static readonly CbFlt.CallbackFilter Filter = new CbFlt.CallbackFilter();

        /// <summary>
        /// Lock shared by AddRule, DeleteRule, DeleteAllRules and the notification handlers, so
        /// rule changes and log output from concurrent callbacks do not interleave.
        /// </summary>
        private static readonly object _key = new object();

        /// <summary>
        /// Stays null until SetLogging is called; any method that traces before then throws a
        /// NullReferenceException.
        /// </summary>
        private static ILogProvider Logger;

        /// <summary>
        /// Registers the library key. This must succeed before the driver or filter is used; a
        /// library error is logged and reported as false rather than thrown.
        /// </summary>
        public static bool Init()
        {
            try
            {
                CbFlt.CallbackFilter.SetRegistrationKey(RegKey);
                Logger.Trace("CBFilterWrapper::Init", "Initialised");
                return true;
            }
            catch (CbFlt.ECBFltError ex)
            {
                Logger.Trace("CbFilterWrapper::Init", "ERROR: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns whether the driver is installed and, if it is, two renderings of its build and
        /// version words. Each word is split into its high and low 16 bits.
        /// </summary>
        public static bool GetStatus(out string driverInfo, out string driverInfoForCompare)
        {
            bool installed = false;
            int driverVersion = 0, driverBuild = 0;
            CbFlt.SERVICE_STATUS driverStatus = default(CbFlt.SERVICE_STATUS);
            CbFlt.CallbackFilter.GetDriverStatus(ProductName, ref installed, ref driverBuild, ref driverVersion, ref driverStatus);
            if (installed)
            {
                driverInfo = string.Format("{0}.{1}.{2}.{3}", driverBuild >> 16, driverBuild & 0x0000FFFF, driverVersion >> 16, driverVersion & 0x0000FFFF);
                // The same example gives "2005001010". The last three parts are zero-padded to
                // three digits so that strings with the same first part line up digit for digit
                // when compared, provided each part stays below 1000.
                driverInfoForCompare = string.Format("{0}{1}{2}{3}", driverBuild >> 16, (driverBuild & 0x0000FFFF).ToString("D3"), (driverVersion >> 16).ToString("D3"), (driverVersion & 0x0000FFFF).ToString("D3"));
                Logger.Trace("CBFilterWrapper::GetStatus", driverInfo);
            }
            else
            {
                Logger.Trace("CBFilterWrapper::GetStatus", "Driver not installed");
                // Empty strings, not null, are returned when the driver is absent, so callers can
                // compare without a null check.
                driverInfo = string.Empty;
                driverInfoForCompare = string.Empty;
            }
            return installed;
        }

        /// <summary>
        /// Writes the DWORD 3 as SupportedFeatures under the service key named after the driver
        /// file's base name. For example, @"C:\drivers\flt.sys" resolves to
        /// SYSTEM\CurrentControlSet\Services\flt.
        /// </summary>
        private static void AddODXRegistryKey(string driverFilename)
        {
            var srvKey = @"SYSTEM\CurrentControlSet\Services\" + Path.GetFileNameWithoutExtension(driverFilename);
            var key = Registry.LocalMachine.OpenSubKey(srvKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
            // A missing key means the service was not registered; the exception carries the path
            // it looked for in Data["regkey"].
            if (key == null)
            {
                var ex = new NullReferenceException("Driver registry key not found");
                ex.Data["regkey"] = srvKey;
                throw ex;
            }
            key.SetValue("SupportedFeatures", 3, RegistryValueKind.DWord);
            Registry.LocalMachine.Close();
            Logger.Trace("CBFilterWrapper::AddODXRegistryKey", "Added key value in: " + srvKey);
        }

        /// <summary>
        /// Installs the driver as a minifilter at the given altitude, passes the library's reboot
        /// flag back through reboot, then adds the service registry value. Library errors are
        /// logged and rethrown; the registry-key exception from AddODXRegistryKey passes through
        /// without being logged here.
        /// </summary>
        public static void InstallDriver(string driverFilename, uint altitude, ref bool reboot)
        {
            try
            {
                Logger.Trace("CBFilterWrapper::InstallDriver", "Installing driver: " + driverFilename);
                Logger.Trace("CBFilterWrapper::InstallDriver", "Altitude: " + altitude);

                // Altitude is a static library setting, so it must be set before InstallDriverEx
                // reads it.
                CbFlt.CallbackFilter.Altitude = altitude;
                CbFlt.CallbackFilter.InstallDriverEx(driverFilename, ProductName, CbFlt.CbFltFilterMode.cbFltFilterModeMinifilter, ref reboot);
                Logger.Trace("CBFilterWrapper::InstallDriver", "Driver has been installed in minifilter mode");
                Logger.Trace("CBFilterWrapper::InstallDriver", "Reboot required: " + reboot);
                AddODXRegistryKey(driverFilename);
            }
            catch (CbFlt.ECBFltError ex)
            {
                Logger.Trace("CBFilterWrapper::InstallDriver", "ERROR: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Detaches the filter if it is attached, optionally disposes it, then uninstalls the
        /// driver. Library errors are logged with their codes and give false instead of throwing.
        /// </summary>
        public static bool UninstallDriver(ref bool rebootRequired, ref bool disposeRequired)
        {
            try
            {
                if (Filter.Active)
                {
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "Filter is active, detaching...");
                    Filter.DetachFilter();
                    int ct = 0;
                    // Polls once a second while the filter stays attached. The counter allows 20
                    // waits, so this gives up after about 20 seconds, and the uninstall below
                    // still runs after a timeout.
                    while (Filter.Active && ct++ < 20)
                    {
                        Logger.Trace(MethodBase.GetCurrentMethod().Name, "Waiting for detach...");
                        System.Threading.Thread.Sleep(1000);
                    }
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, Filter.Active ? "Timed out while attempting to detach" : "Detached");
                }
                else
                {
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "Filter is not active, nothing to detach");
                }

                if (disposeRequired)
                {
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "Disposing...");
                    Filter.Dispose();
                    // Cleared so the caller knows the instance has already been disposed and does
                    // not dispose it a second time.
                    disposeRequired = false;
                }
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Uninstalling...");

                CbFlt.CallbackFilter.UninstallDriver(ProductName, ref rebootRequired);
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Driver has been uninstalled");
                return true;
            }
            catch (CbFlt.ECBFltError ex)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "EXCEPTION - Message:" + ex.Message);
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "EXCEPTION - ErrorCode:" + ex.ErrorCode);
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "EXCEPTION - NativeErrorCode:" + ex.NativeErrorCode);
                return false;
            }
        }

        /// <summary>
        /// Called by the library when a file's allocation size is set under a registered rule. It
        /// logs a line in the form time|SZA|[file:path]|[size:n], and any exception is logged here
        /// rather than passed back into the library.
        /// </summary>
        private static void OnSetAllocationSizeNotify(CbFlt.CallbackFilter sender, string fileName, long allocSize, int status)
        {
            try
            {
                lock (_key)
                {
                    string dateTime = System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss:fff");
                    StringBuilder str = new StringBuilder();
                    str.Append(dateTime);

                    str.Append("|SZA|[file:" + fileName);
                    str.Append("]|[size:" + allocSize);
                    str.Append(@"]");

                    Logger.Trace("CBFilterWrapper::OnSetAllocationSizeNotify", str.ToString());
                    Console.WriteLine("OnSetAllocSizeNotify: " + str);
                    Console.WriteLine("Press <Enter> to exit");
                }
            }
            catch (Exception e)
            {
                Logger.Trace("CBFilterWrapper::OnSetAllocationSizeNotify", "ERROR: " + e.ToString());
            }
        }

        /// <summary>
        /// Called when a file's end-of-file is set, and logs time|EOF|[file:path]|[eof:n]. It
        /// handles exceptions the same way as the allocation-size handler.
        /// </summary>
        private static void OnSetEOFNotify(CbFlt.CallbackFilter sender, string fileName, long endOfFile, int status)
        {
            try
            {
                lock (_key)
                {
                    string dateTime = System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss:fff");
                    StringBuilder str = new StringBuilder();
                    str.Append(dateTime);

                    str.Append("|EOF|[file:" + fileName);
                    str.Append("]|[eof:" + endOfFile);
                    str.Append(@"]");

                    Logger.Trace("CBFilterWrapper::OnSetEOFNotify", str.ToString());
                    Console.WriteLine("OnSetEOFNotify: " + str);
                    Console.WriteLine("Press <Enter> to exit");
                }
            }
            catch (Exception e)
            {
                Logger.Trace("CBFilterWrapper::OnSetEOFNotify", "ERROR: " + e.ToString());
            }
        }

        /// <summary>
        /// Called after writes under a registered rule, and logs
        /// time|WRI|[file:path]|[pos:p]|[bytes:n]. The timestamp is taken before the lock, so it
        /// records when the callback arrived and not when it got the lock.
        /// </summary>
        private static void OnWriteFileNotify(CbFlt.CallbackFilter sender, string fileName, long position, int bytesToWrite, int status)
        {
            try
            {
                DateTime date = System.DateTime.Now;
                string dateTime = date.ToString("dd/MM/yyyy HH:mm:ss:fff");
                lock (_key)
                {
                    StringBuilder str = new StringBuilder();
                    str.Append(dateTime);

                    str.Append("|WRI|[file:" + fileName);
                    str.Append("]|[pos:" + position);
                    str.Append("]|[bytes:" + bytesToWrite);
                    str.Append(@"]");

                    Logger.Trace("CBFilterWrapper::OnWriteFileNotify", str.ToString());
                    Console.WriteLine("WriteNotify: " + str);
                    Console.WriteLine("Press <Enter> to exit");
                }
            }
            catch (CbFlt.ECBFltError ex)
            {
                Logger.Trace("CBFilterWrapper::OnWriteFileNotify", "ERROR: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds one line per rule in the form path|accessFlags|callbackFlags ending with a
        /// newline. The result is an empty string when there are no rules or a library error
        /// occurs, and only the error case returns false.
        /// </summary>
        public static bool DisplayRules(out string currentRules)
        {
            try
            {
                var rulesCount = Filter.GetFilterCount();
                Logger.Trace("CBFilterWrapper::DisplayRules", "Rules configured: " + rulesCount);

                if (rulesCount == 0)
                {
                    currentRules = string.Empty;
                }
                else
                {
                    var stb = new StringBuilder();
                    for (int i = 0; i < rulesCount; i++)
                    {
                        string filePath = null;
                        CbFlt.CbFltAccessFlags accessFlags = default(CbFlt.CbFltAccessFlags);
                        CbFlt.CbFltCallbackFlags callbackFlags = default(CbFlt.CbFltCallbackFlags);

                        Filter.GetFilterRule(i, ref filePath, ref accessFlags, ref callbackFlags);

                        Logger.Trace("CBFilterWrapper::DisplayRules", filePath);
                        stb.Append(filePath + "|" + accessFlags.ToString() + "|" + callbackFlags.ToString() + "\n");
                    }
                    currentRules = stb.ToString();
                }
                return true;
            }
            catch (CbFlt.ECBFltError ex)
            {
                Logger.Trace("CBFilterWrapper::DisplayRules", "ERROR: " + ex.Message);
                currentRules = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Hooks the three notification handlers and adds a callback rule for the path. On the
        /// first call, while the filter is not yet attached, it also attaches the filter. The
        /// returned value is the library's result for adding the rule, and library errors give
        /// false.
        /// </summary>
        public static bool AddRule(string filePath)
        {
            lock (_key)
            {
                try
                {
                    // Plain assignment, so repeated calls set the same handlers again instead of
                    // adding them more than once.
                    Filter.OnWriteFileN = OnWriteFileNotify;
                    Filter.OnSetAllocationSizeN = OnSetAllocationSizeNotify;
                    Filter.OnSetEndOfFileN = OnSetEOFNotify;

                    // This flag set must match the one in DeleteRule, or deleting the rule for the
                    // same path will not match it.
                    var ret = Filter.AddFilterCallbackRule(filePath, CbFlt.CbFltCallbackFlags.cbFltCallbackFlagNotifyPostOperation | CbFlt.CbFltCallbackFlags.cbFltCallbackFlagNotifyPostMDLWriteOperation | CbFlt.CbFltCallbackFlags.cbFltCallbackFlagNotifyPreSetInformationOperation | CbFlt.CbFltCallbackFlags.cbFltCallbackFlagNotifyPreSetEndOfFileOperation);
                    if (!Filter.Active)
                    {
                        // Set before AttachFilter, while the other two settings are applied after
                        // it; the 10000 passed to the attach call is kept as given.
                        Filter.ProcessFailedRequests = true;
                        Filter.AttachFilter(10000);
                        Filter.ReadWriteFileInPreCreatePath = false;
                        Filter.FlushFilesOnClose = false;
                    }
                    Logger.Trace("CBFilterWrapper::AddRule", "Rule added: " + filePath);
                    Console.WriteLine("Driver rule added: " + filePath);

                    return ret;
                }
                catch (CbFlt.ECBFltError ex)
                {
                    Logger.Trace("CBFilterWrapper::AddRule", "ERROR: " + ex.Message + " AddRule/" + filePath);
                    Console.WriteLine("EXCEPTION: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Removes the rule for the path using full access flags and the same callback flags that
        /// AddRule used. Any exception is logged and reported as false.
        /// </summary>
        public static bool DeleteRule(string filePath)
        {
            lock (_key)
            {
                try
                {
                    var retVal = Filter.DeleteFilterRule(filePath, CbFltAccessFlags.cbFltAccessFull,
                                                         CbFlt.CbFltCallbackFlags.cbFltCallbackFlagNotifyPostOperation | CbFlt.CbFltCallbackFlags.cbFltCallbackFlagNotifyPostMDLWriteOperation | CbFlt.CbFltCallbackFlags.cbFltCallbackFlagNotifyPreSetInformationOperation | CbFlt.CbFltCallbackFlags.cbFltCallbackFlagNotifyPreSetEndOfFileOperation);
                    Logger.Trace("CBFilterWrapper::DeleteRule", "Rule deleted: " + filePath);
                    return retVal;
                }
                catch (Exception exception)
                {
                    Logger.Trace("CBFilterWrapper::DeleteRule", "Error deleting rule for: " + filePath);
                    Logger.Trace("CBFilterWrapper::DeleteRule", exception.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Clears every rule on the shared filter but leaves it attached. Any exception gives
        /// false.
        /// </summary>
        public static bool DeleteAllRules()
        {
            lock (_key)
            {
                try
                {
                    var retVal = Filter.DeleteAllFilterRules();
                    Logger.Trace("CBFilterWrapper::DeleteAllRules", "All rules deleted deleted ");
                    return retVal;
                }
                catch (Exception exception)
                {
                    Logger.Trace("CBFilterWrapper::DeleteAllRules", exception.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Detaches the filter if it is attached and then disposes it. Library errors are logged
        /// and written to the console instead of thrown, so shutdown always reaches the final
        /// trace.
        /// </summary>
        public static void Uninit()
        {
            Logger.Trace("CBFilterWrapper::Uninit", "Uninitializing...");
            try
            {
                if (Filter.Active)
                {
                    Filter.DetachFilter();
                }
                Filter.Dispose();
            }
            catch (CbFlt.ECBFltError exception)
            {
                Logger.Trace("CBFilterWrapper::Uninit", exception.Message);
                Console.WriteLine(exception.Message);
            }
            Logger.Trace("CBFilterWrapper::Uninit", "Uninitializing...done");
        }

        /// <summary>
        /// Must be called before Init or any other method, since they all trace through this
        /// logger.
        /// </summary>
        public static void SetLogging(ILogProvider log)
        {
            Logger = log;
        }
    }
}
