/*
 * Wraps the Hyper-V WMI calls and host checks the provider needs: reading the disk list from a VM
 * configuration file, reading and changing a VM's power state, deleting a VM, checking merge,
 * replication and incremental-backup flags, checking automount in the registry, and reading or
 * relinking the parent of a differencing virtual disk. Most WMI helpers get their namespace from
 * Wmi.GetVirtualizationNamespace, while the disk-parent helpers pick root\virtualization or
 * root\virtualization\v2 from the OS version. Most methods that invoke a WMI method read
 * ReturnValue as completed, started (a job handed to Utility.JobCompleted) or failed. No state is
 * shared between methods. Caller-supplied values put into WQL queries pass through EscapeWqlString
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.HyperV.HyperVConfigParser;
using Lannoto.Providers.HyperV.Resources;
using Microsoft.Win32;
using System.Xml;
using Lannoto.Resources.Strings;
using System.Reflection;
using System.Diagnostics;

namespace Lannoto.Providers.HyperV.Utilities
{
    /// <summary>
    /// Stateless helpers: every member is static and nothing is cached, so scopes, searchers and
    /// service objects are created afresh on each call.
    /// </summary>
    public static class GeneralUtilities
    {
        /// <summary>
        /// Parses the configuration file at configFilePath through HyperVConfig and copies its
        /// Drives into the out list. Any exception from parsing comes back in error with a false
        /// result instead of being thrown.
        /// </summary>
        public static bool GetListOfVhds(string configFilePath, out Exception error, out List<Drive> drives)
        {
            error = null;
            // The list is created before the try, so callers never receive a null drives list,
            // even when parsing fails.
            drives = new List<Drive>();

            try
            {
                var parser = new HyperVConfig(configFilePath);
                drives.AddRange(parser.Drives);
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks up the Msvm_ComputerSystem whose Name equals vmGuid and returns its EnabledState
        /// as an int; only the first match is used.
        /// </summary>
        public static int GetVmState(string vmGuid)
        {
            // The \\.\ prefix points the scope at the namespace on the local machine.
            ManagementScope scope = new ManagementScope(@"\\.\" + Wmi.GetVirtualizationNamespace());
            // Escaping keeps a quote or backslash in the GUID from ending the WQL string literal
            // early.
            string selector = string.Format("select * from Msvm_ComputerSystem Where Name = '{0}'", EscapeWqlString(vmGuid));
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(selector));
            ManagementObjectCollection collection = searcher.Get();

            ManagementObject targetComputer = collection.Cast<ManagementObject>().FirstOrDefault();
            if (targetComputer == null)
            {
                // The message is the error key, the separator |^| and the GUID; the other coded
                // errors in this class follow the same pattern.
                throw new Exception("ALTERR_HYPERVGENERALUTILITIES_001|^|" + vmGuid);
            }

            // EnabledState is turned into text and parsed, so a missing value throws rather than
            // yielding a default.
            return int.Parse(targetComputer["EnabledState"].ToString());
        }

        /// <summary>
        /// Asks Hyper-V to move the VM identified by vmGuid to newState; vmName appears only in log
        /// text and error messages. Returns true when the call completes at once or
        /// Utility.JobCompleted reports its job done, false for any other return code or a failed
        /// job; a missing VM or a null output throws.
        /// </summary>
        public static bool RequestStateChange(string vmName, string vmGuid, int newState, ILogProvider logger)
        {
            if (logger == null)
            {
                // A null logger is swapped for BlankLogProvider so the Trace calls below need no
                // null checks; the other methods taking a logger do the same.
                logger = new BlankLogProvider();
            }

            var scope = new ManagementScope(@"\\.\" + Wmi.GetVirtualizationNamespace());
            ManagementObject targetComputer = Utility.GetTargetComputerByGuid(vmGuid, scope);
            if (targetComputer == null)
            {
                throw new Exception("ALTERR_HYPERVGENERALUTILITIES_002|^|" + vmName);
            }

            // Parameters come from the method's own signature object, so only RequestedState needs
            // filling in.
            ManagementBaseObject inParams = targetComputer.GetMethodParameters("RequestStateChange");
            inParams["RequestedState"] = newState;

            ManagementBaseObject outParams = targetComputer.InvokeMethod("RequestStateChange", inParams, null);
            if (outParams == null)
            {
                throw new Exception("ALTERR_HYPERVGENERALUTILITIES_003|^|" + vmName);
            }

            // ReturnValue is unboxed as uint. Started means an asynchronous job was created; its
            // outcome is left to Utility.JobCompleted, which receives the whole output object and
            // the scope.
            if ((uint)outParams["ReturnValue"] == ReturnCode.Started)
            {
                if (Utility.JobCompleted(outParams, scope))
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("{0} state was changed successfully.",vmName));
                }
                else
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Failed to change virtual system state of vm: {0}", vmName));
                    return false;
                }
            }
            else if ((uint)outParams["ReturnValue"] == ReturnCode.Completed)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("{0} state was changed successfully.", vmName));
            }
            else
            {
                // Any code other than Started or Completed counts as failure and is logged with
                // its raw value.
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Change virtual system state failed with error {0}", outParams["ReturnValue"]));
                return false;
            }

            return true;
        }

        public static bool ShutDownVM(string vmGuid, bool force, string reason, out bool shutdownAvailable)
        {
            shutdownAvailable = false;

            return false;
        }

        /// <summary>
        /// Deletes the VM with the given GUID, choosing the WMI API by namespace. Every exception
        /// is caught, logged with vmName and turned into false, including the one raised when no VM
        /// matches, so callers only ever see a bool.
        /// </summary>
        public static bool DeleteVm(string vmGuid, string vmName, ILogProvider logger)
        {
            if (logger == null)
            {
                logger = new BlankLogProvider();
            }

            try
            {
                string virtualizationNamespace = Wmi.GetVirtualizationNamespace();
                var scope = new ManagementScope(virtualizationNamespace);

                //Windows 2008 R2 systems just use Msvm_VirtualSystemManagementService
                if (virtualizationNamespace.Equals(@"root\Virtualization", StringComparison.OrdinalIgnoreCase))
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "This VM is on a Win 2008 R2 or earlier");
                    // Here DestroyVirtualSystem on Msvm_VirtualSystemManagementService takes the
                    // VM as a path string in ComputerSystem. The nested using blocks dispose the
                    // result, VM, parameter and service objects in reverse order of creation, also
                    // on the early returns.
                    using (ManagementObject serviceObject = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService"))
                    {
                        logger.Trace(MethodBase.GetCurrentMethod().Name, "ServiceObject retrieved");
                        using (ManagementBaseObject methodParameters = serviceObject.GetMethodParameters("DestroyVirtualSystem"))
                        {
                            logger.Trace(MethodBase.GetCurrentMethod().Name, "Method Parameters retrieved");
                            using (ManagementObject targetComputer = Utility.GetTargetComputerByGuid(vmGuid, scope))
                            {
                                logger.Trace(MethodBase.GetCurrentMethod().Name, "Target Computer retrieved by GUID");
                                // If no VM matches the GUID, targetComputer is null and this line
                                // throws; the outer catch turns that into false.
                                methodParameters["ComputerSystem"] = targetComputer.Path.Path;
                                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("VM Path: {0}", targetComputer.Path.Path));

                                using (ManagementBaseObject result = serviceObject.InvokeMethod("DestroyVirtualSystem", methodParameters, null))
                                {
                                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Destroy Virtual Machine Method Invoked");
                                    if (result == null)
                                    {
                                        logger.Trace(MethodBase.GetCurrentMethod().Name, "Out Params are null and therefore the VM cannot be destroyed");
                                        return false;
                                    }

                                    // Completed means the VM is already gone; Started defers to
                                    // the job; any other code is logged with its raw value.
                                    uint errorCode = (uint)result["ReturnValue"];
                                    if (errorCode == ReturnCode.Completed)
                                    {
                                        logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("VM '{0}' was deleted successfully", targetComputer["ElementName"]));
                                        return true;
                                    }
                                    else if (errorCode == ReturnCode.Started)
                                    {
                                        // After a started job, the result of JobCompleted is
                                        // returned and logged.
                                        bool deleted = Utility.JobCompleted(result, scope);
                                        logger.Trace(MethodBase.GetCurrentMethod().Name, deleted ? string.Format("VM '{0}' was deleted asyncronously", targetComputer["ElementName"]) : string.Format("Failed to delete VM '{0}'", vmName));
                                        return deleted;
                                    }
                                    else
                                    {
                                        logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Deletion of VM: '{0}' failed with error {1}", vmName, result["ReturnValue"]));
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
                else // All other systems, eg win 2012.
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "This Virtual Machine is on a Win 2012 or newer");
                    // Other namespaces use DestroySystem on the service from
                    // Utility.GetVirtualMachineManagementService, which takes the VM's path object
                    // in AffectedSystem rather than a string.
                    using (ManagementObject targetComputer = Utility.GetTargetComputerByGuid(vmGuid, scope))
                    {
                        using (ManagementObject msvcManagementObject = Utility.GetVirtualMachineManagementService(scope))
                        {
                            using (ManagementBaseObject input = msvcManagementObject.GetMethodParameters("DestroySystem"))
                            {
                                input["AffectedSystem"] = targetComputer.Path;
                                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Deleting Virtual Machine \"{0}\" ({1})...", targetComputer["ElementName"], targetComputer["Name"]));
                                using (ManagementBaseObject output = msvcManagementObject.InvokeMethod("DestroySystem", input, null))
                                {
                                    // Utility.ValidateOutput receives the output and scope and
                                    // alone decides success here, so this branch checks no
                                    // ReturnValue of its own.
                                    if (Utility.ValidateOutput(output, scope))
                                    {
                                        logger.Trace(MethodBase.GetCurrentMethod().Name, "Virtual Machine has been deleted");
                                        return true;
                                    }
                                    else
                                    {
                                        logger.Trace(MethodBase.GetCurrentMethod().Name, "Virtual Machine could not be deleted");
                                        return false;
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception goes to the logger along with the message so its details reach the
                // log.
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("An exception occured while trying to delete VM: {0}", vmName), ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the Msvm_ComputerSystem named moduleName has an OperationalStatus
        /// array whose second element equals ReturnCode.Timeout. Errors are logged and end in
        /// false, so a false result does not tell a negative check from a failed one.
        /// </summary>
        public static bool CheckSnapshotMergeStatus(string moduleName, ILogProvider logger)
        {
            if (logger == null)
            {
                logger = new BlankLogProvider();
            }

            try
            {
                ManagementObjectSearcher querySnapshot = new ManagementObjectSearcher(Wmi.GetVirtualizationNamespace(), "select * from Msvm_ComputerSystem WHERE Name='" + EscapeWqlString(moduleName) + "'");

                // The first object that passes returns true; an error on one object is logged by
                // the inner catch without stopping the loop.
                foreach (ManagementObject snap in querySnapshot.Get())
                {
                    try
                    {
                        ushort[] status = (ushort[])snap["OperationalStatus"];
                        // The length check guards the index: a one-entry array such as [2] gives
                        // false rather than IndexOutOfRangeException. A null array throws and is
                        // caught below.
                        if (status.Length > 1 && status[1] == ReturnCode.Timeout)
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Trace(MethodBase.GetCurrentMethod().Name, "Error getting Merge status: " + ex.Message, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Error getting Merge status: " + ex.Message, ex);
            }
            return false;
        }

        /// <summary>
        /// Returns true when the Msvm_ComputerSystem named vmId has ReplicationMode above 1, for
        /// example 2 or 3; values 0 and 1 give false. Query and per-object errors are logged and
        /// give false, as in CheckSnapshotMergeStatus.
        /// </summary>
        public static bool CheckReplicationMode(string vmId, ILogProvider logger)
        {
            if (logger == null)
            {
                logger = new BlankLogProvider();
            }

            try
            {
                ManagementObjectSearcher querySnapshot = new ManagementObjectSearcher(Wmi.GetVirtualizationNamespace(), "select * from Msvm_ComputerSystem WHERE Name='" + EscapeWqlString(vmId) + "'");

                foreach (ManagementBaseObject snap in querySnapshot.Get())
                {
                    ManagementObject snapshot = (ManagementObject) snap;
                    try
                    {
                        // Unboxing to ushort throws if the property is null or of another type;
                        // the inner catch logs that and moves on to the next object.
                        var status = (ushort)snapshot["ReplicationMode"];
                        if (status > 1)
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Trace(MethodBase.GetCurrentMethod().Name, "Error getting Replication mode: " + ex.Message, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Error getting Replication mode: " + ex.Message, ex);
            }
            return false;
        }

        /// <summary>
        /// Scans every Msvm_VirtualSystemSettingData instance and reads IncrementalBackupEnabled
        /// from any whose InstanceID is "Microsoft:" plus vmGuid, compared case-insensitively, so a
        /// GUID of "ab12" matches "microsoft:AB12". When several match, the last one read wins.
        /// Unlike the other checks, failures here throw instead of returning false.
        /// </summary>
        public static bool IsIncrementalBackupEnabled(string vmGuid)
        {
            // Nullable so that no matching settings can be told apart from a real false value.
            bool? incrementalBackupsEnabled = null;
            var settingsSearcher = new ManagementObjectSearcher(Wmi.GetVirtualizationNamespace(), "SELECT * FROM Msvm_VirtualSystemSettingData");
            foreach (ManagementObject settingsCandidate in settingsSearcher.Get())
            {
                if (settingsCandidate["InstanceID"].ToString().Equals("Microsoft:" + vmGuid, StringComparison.OrdinalIgnoreCase))
                {
                    incrementalBackupsEnabled = (bool)settingsCandidate["IncrementalBackupEnabled"];
                }
            }

            // No match leaves the value null, which is reported as an exception rather than
            // guessed.
            if (!incrementalBackupsEnabled.HasValue)
            {
                throw new Exception("Cannot check IncrementalBackupEnabled for vmGuid = " + vmGuid + " because the GUID was not found.");
            }
            return incrementalBackupsEnabled.Value;
        }


        /// <summary>
        /// Reads NoAutoMount under the mountmgr service key in HKLM: a missing key gives
        /// KeyValueDoesNotExist, a missing value gives Disabled, and any value whose text is not
        /// exactly "1" gives Enabled. Only the text "1" runs mountvol /E and returns
        /// WasMaliciouslyDisabled. Any exception is logged with its stack trace and mapped to
        /// Error.
        /// </summary>
        public static AutomountStatus CheckAutomountStatus(ILogProvider logger)
        {
            if (logger == null)
            {
                logger = new BlankLogProvider();
            }

            try
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Checking Automount Registry Key");
                RegistryKey regKey = Registry.LocalMachine;
                // The key is opened writable, which needs write access to it; without that access
                // OpenSubKey throws and the catch returns Error.
                var autoMountKey = regKey.OpenSubKey(@"SYSTEM\CurrentControlSet\services\mountmgr", true);
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Got Registry Key");

                if (autoMountKey == null)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Key does not exist");
                    return AutomountStatus.KeyValueDoesNotExist;
                }

                if (autoMountKey.GetValue("NoAutoMount") == null)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Value does not exist");
                    return AutomountStatus.Disabled;
                }

                // The comparison uses the value's text, so a DWORD 1 and a string "1" both count
                // as set.
                if (autoMountKey.GetValue("NoAutoMount").ToString() != "1")
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Value is zero");
                    return AutomountStatus.Enabled;
                }
                
                // If value is non-zero, run mountvol /E to enable automount
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Value is non-zero.. starting process.");
                // mountvol is started from the system folder with no shell and no window; output
                // is redirected so it can be drained.
                var enableAutomountProcess = new Process
                {
                    StartInfo =
                        {
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            Arguments = "/E",
                            RedirectStandardOutput = true,
                            FileName =
                                FileUtilities.AddFinalSlashToPath(Environment.GetFolderPath(Environment.SpecialFolder.System)) +
                                FileAndFolderNames.Mountvol
                        }
                };
                enableAutomountProcess.Start();
                // Output is read to the end before WaitForExit, so a full pipe buffer cannot leave
                // the child blocked while this thread waits.
                enableAutomountProcess.StandardOutput.ReadToEnd();
                enableAutomountProcess.WaitForExit();

                // The status is returned once mountvol exits, whatever its exit code.
                return AutomountStatus.WasMaliciouslyDisabled;
            }
            catch (Exception ex)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "EXCEPTION WHILE CHECKING AUTOMOUNT: " + ex.Message + ", " + ex.StackTrace);
                return AutomountStatus.Error;
            }
        }

        /// <summary>
        /// Relinks the differencing disk at childPath to parentPath. Newer hosts use
        /// SetParentVirtualHardDisk in root\virtualization\v2; older ones use
        /// ReconnectParentVirtualHardDisk in root\virtualization. Failures throw, since nothing is
        /// caught here.
        /// </summary>
        public static void SetParentVirtualHardDisk(string childPath, string parentPath, bool force)
        {
            // Version 6.2 gives Major 6 and Minor 2 and fails both tests, taking the older branch;
            // 6.3 passes the second test and 10.0 the first.
            int osVersion = Environment.OSVersion.Version.Major;
            int osSubVersion = Environment.OSVersion.Version.Minor;
            //windows 8.1 or server 2012 r2 or newer, new method
            if (osVersion > 6 || (osVersion == 6 && osSubVersion >= 3))
            {
                ManagementBaseObject inParameters = null;
                ManagementBaseObject outParameters = null;
                ManagementObject serviceObject = null;
                try
                {
                    // This branch names the v2 namespace directly rather than asking
                    // Wmi.GetVirtualizationNamespace.
                    ManagementScope scope = new ManagementScope(@"root\virtualization\v2");
                    serviceObject = Utility.GetServiceObject(scope, "Msvm_ImageManagementService");
                    inParameters = serviceObject.GetMethodParameters("SetParentVirtualHardDisk");
                    inParameters["ParentPath"] = parentPath;
                    inParameters["ChildPath"] = childPath;
                    // IgnoreIDMismatch is always sent as false, and the force argument has no
                    // effect in this branch.
                    inParameters["LeafPath"] = null;
                    inParameters["IgnoreIDMismatch"] = false;
                    outParameters = serviceObject.InvokeMethod("SetParentVirtualHardDisk", inParameters, null);
                    if (outParameters == null)
                    {
                        // A null output is reported with the coded key and childPath; the
                        // non-completed codes below throw plain messages carrying the numeric
                        // code.
                        throw new Exception("ALTERR_HYPERVGENERALUTILITIES_103|^|" + childPath);
                    }
                    if ((uint)outParameters["ReturnValue"] == ReturnCode.Started)
                    {
                        if (!Utility.JobCompleted(outParameters, scope))
                        {
                            throw new Exception("Unable to set parent for " + childPath + ". Error code = " + (uint)outParameters["ReturnValue"]);
                        }
                    }
                    else if ((uint)outParameters["ReturnValue"] != ReturnCode.Completed)
                    {
                        throw new Exception("Unable to set parent for " + childPath + ". Error code = " + (uint)outParameters["ReturnValue"]);
                    }
                }
                finally
                {
                    // The finally block disposes whichever objects were created, so an exception
                    // part way through still releases them.
                    if (inParameters != null)
                        inParameters.Dispose();
                    if (outParameters != null)
                        outParameters.Dispose();
                    if (serviceObject != null)
                        serviceObject.Dispose();
                }
            }
            else
            {
                ManagementBaseObject inParameters = null;
                ManagementBaseObject outParameters = null;
                ManagementObject serviceObject = null;
                try
                {
                    // The older API takes a Force flag, which is the only place the force argument
                    // is used.
                    ManagementScope scope = new ManagementScope(@"root\virtualization");
                    serviceObject = Utility.GetServiceObject(scope, "Msvm_ImageManagementService");
                    inParameters = serviceObject.GetMethodParameters("ReconnectParentVirtualHardDisk");
                    inParameters["ParentPath"] = parentPath;
                    inParameters["ChildPath"] = childPath;
                    inParameters["Force"] = force;

                    outParameters = serviceObject.InvokeMethod("ReconnectParentVirtualHardDisk", inParameters, null);
                    if (outParameters == null)
                    {
                        throw new Exception("ALTERR_HYPERVGENERALUTILITIES_104|^|" + childPath);
                    }
                    if ((uint)outParameters["ReturnValue"] == ReturnCode.Started)
                    {
                        if (!Utility.JobCompleted(outParameters, scope))
                        {
                            throw new Exception("Unable to set parent for " + childPath + ". Error code = " + (uint)outParameters["ReturnValue"]);
                        }
                    }
                    else if ((uint)outParameters["ReturnValue"] != ReturnCode.Completed)
                    {
                        throw new Exception("Unable to set parent for " + childPath + ". Error code = " + (uint)outParameters["ReturnValue"]);
                    }
                }
                finally
                {
                    if (inParameters != null)
                        inParameters.Dispose();
                    if (outParameters != null)
                        outParameters.Dispose();
                    if (serviceObject != null)
                        serviceObject.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the ParentPath recorded for the disk at vhdPath, or an empty string when the
        /// disk's metadata has no such property. The OS version picks GetVirtualHardDiskSettingData
        /// in v2 or GetVirtualHardDiskInfo in the older namespace; both return embedded XML that is
        /// searched the same way, and WMI failures throw.
        /// </summary>
        public static string GetParentVirtualHardDisk(string vhdPath, bool force)
        {
            string parentPath;
            int osVersion = Environment.OSVersion.Version.Major;
            int osSubVersion = Environment.OSVersion.Version.Minor;
            //windows 8.1 or server 2012 r2 or newer, new method
            if (osVersion > 6 || (osVersion == 6 && osSubVersion >= 3))
            {
                ManagementBaseObject inParameters = null;
                ManagementBaseObject outParameters = null;
                ManagementObject serviceObject = null;
                try
                {
                    ManagementScope scope = new ManagementScope(@"root\virtualization\v2");
                    serviceObject = Utility.GetServiceObject(scope, "Msvm_ImageManagementService");
                    inParameters = serviceObject.GetMethodParameters("GetVirtualHardDiskSettingData");
                    inParameters["Path"] = vhdPath;
                    outParameters = serviceObject.InvokeMethod("GetVirtualHardDiskSettingData", inParameters, null);
                    if (outParameters == null)
                    {
                        throw new Exception("ALTERR_HYPERVGENERALUTILITIES_105|^|" + vhdPath);
                    }
                    if ((uint)outParameters["ReturnValue"] == ReturnCode.Started)
                    {
                        if (!Utility.JobCompleted(outParameters, scope))
                        {
                            throw new Exception("Unable to get parent for " + vhdPath + ". Error code = " + (uint)outParameters["ReturnValue"]);
                        }
                    }
                    else if ((uint)outParameters["ReturnValue"] != ReturnCode.Completed)
                    {
                        throw new Exception("Unable to get parent for " + vhdPath + ". Error code = " + (uint)outParameters["ReturnValue"]);
                    }
                    // SettingData holds the disk metadata as XML text; ToString throws if it is
                    // absent.
                    string infoString = outParameters["SettingData"].ToString();
                    // XmlResolver is null, so loading the XML cannot fetch external entities or
                    // DTDs.
                    var vhdXmlDoc = new XmlDocument { XmlResolver = null };
                    vhdXmlDoc.LoadXml(infoString);

                    // get the ParentPath field
                    string parentPathQuery = string.Format("//PROPERTY[@NAME = '{0}']/VALUE/child::text()", "ParentPath");
                    // The query takes the text of VALUE under the PROPERTY whose NAME is
                    // ParentPath: for <PROPERTY
                    // NAME="ParentPath"><VALUE>base.vhdx</VALUE></PROPERTY> it yields base.vhdx.
                    // Only the first match is used.
                    XmlNode parentPathNode = vhdXmlDoc.SelectSingleNode(parentPathQuery);
                    // A missing node, or a VALUE with no text child, gives an empty string rather
                    // than null.
                    parentPath = parentPathNode == null ? "" : parentPathNode.Value;
                }
                finally
                {
                    if (inParameters != null)
                        inParameters.Dispose();
                    if (outParameters != null)
                        outParameters.Dispose();
                    if (serviceObject != null)
                        serviceObject.Dispose();
                }
            }
            else
            {
                ManagementBaseObject inParameters = null;
                ManagementBaseObject outParameters = null;
                ManagementObject serviceObject = null;
                try
                {
                    ManagementScope scope = new ManagementScope(@"root\virtualization");
                    serviceObject = Utility.GetServiceObject(scope, "Msvm_ImageManagementService");
                    inParameters = serviceObject.GetMethodParameters("GetVirtualHardDiskInfo");
                    inParameters["Path"] = vhdPath;

                    outParameters = serviceObject.InvokeMethod("GetVirtualHardDiskInfo", inParameters, null);
                    if (outParameters == null)
                    {
                        throw new Exception("ALTERR_HYPERVGENERALUTILITIES_106|^|" + vhdPath);
                    }
                    if ((uint)outParameters["ReturnValue"] == ReturnCode.Started)
                    {
                        if (!Utility.JobCompleted(outParameters, scope))
                        {
                            throw new Exception("Unable to get parent for " + vhdPath + ". Error code = " + (uint)outParameters["ReturnValue"]);
                        }
                    }
                    else if ((uint)outParameters["ReturnValue"] != ReturnCode.Completed)
                    {
                        throw new Exception("Unable to get parent for " + vhdPath + ". Error code = " + (uint)outParameters["ReturnValue"]);
                    }
                    // The older API returns the same kind of XML in Info, read here with a cast
                    // instead of ToString.
                    string infoString = (string)outParameters["Info"];
                    var vhdXmlDoc = new XmlDocument { XmlResolver = null };
                    vhdXmlDoc.LoadXml(infoString);

                    // get the ParentPath field
                    string parentPathQuery = string.Format("//PROPERTY[@NAME = '{0}']/VALUE/child::text()", "ParentPath");
                    XmlNode parentPathNode = vhdXmlDoc.SelectSingleNode(parentPathQuery);
                    parentPath = parentPathNode == null ? "" : parentPathNode.Value;
                }
                finally
                {
                    if (inParameters != null)
                        inParameters.Dispose();
                    if (outParameters != null)
                        outParameters.Dispose();
                    if (serviceObject != null)
                        serviceObject.Dispose();
                }
            }
            
            return parentPath;
        }

        /// <summary>
        /// Escapes text for a single-quoted WQL literal. Backslashes are doubled before quotes are
        /// escaped, so the backslash added for a quote is not doubled again: vm'1 becomes vm\'1 and
        /// a\b becomes a\\b. Null stays null.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
