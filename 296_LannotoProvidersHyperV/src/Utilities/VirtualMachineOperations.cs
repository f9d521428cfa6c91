/*
 * Wraps Hyper-V WMI calls for virtual machines and their virtual hard disks: it reads a machine's
 * EnabledState, requests a state change, deletes a machine, lists snapshot settings, reads
 * operational status, replication mode and incremental-backup flags, and sets a disk's parent or
 * merges disks. Every public method is static and builds its own ManagementScope, so no state is
 * shared between calls and no call order is needed. After invoking a WMI method, the code reads
 * ReturnValue: WmiSuccess means the work finished at once, WmiJobStarted means
 * WmiBase.WaitForJobCompletion must block until the job ends, and any other value is a failure.
 * DeleteVm picks between the older and v2 Hyper-V APIs by namespace name, and the disk methods
 * pick by operating system version. CheckAutomountStatus reads the mountmgr registry value and may
 * run mountvol.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Reflection;
using Lannoto.Base.Utilities.FileSystem;
using Lannoto.Common.Utils;
using AltEnvironment = Lannoto.Common.Utils.AltEnvironment;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.HostManagement.Helpers;
using Microsoft.Win32;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.HyperV.Utilities
{
    /// <summary>
    /// Holds only static members and constants, so callers use it without creating an instance and
    /// nothing is kept between calls.
    /// </summary>
    public class VirtualMachineOperations
    {
        /// <summary>
        /// ReturnValue that marks an asynchronous job; each method that sees it passes the
        /// out-parameters and scope to WmiBase.WaitForJobCompletion and treats a job result of 0 as
        /// success.
        /// </summary>
        private const uint WmiJobStarted = 4096;
        /// <summary>
        /// ReturnValue that marks completion without a job; no wait follows and the call counts as
        /// successful.
        /// </summary>
        private const uint WmiSuccess = 0;

        /// <summary>
        /// Escapes a value for a single-quoted WQL literal. Each backslash is doubled first, then
        /// each single quote gets a backslash, so the backslashes added for quotes are not doubled
        /// again; for example a'b\c becomes a\'b\\c. A null input comes back as null, which the
        /// callers' string formatting or concatenation turns into an empty literal.
        /// </summary>
        private static string EscapeWqlValue(string value)
        {
            if (value == null) return null;
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// <para>Get the runtime state (EnabledState) of a virtual machine.</para>
        /// </summary>
        /// <param name="vmGuid">The GUID of the virtual machine to get the run time state of.</param>
        /// <returns>The run time state of a virtual machine.</returns>
        public static int GetVmState(string vmGuid)
        {
            // The scope path is the local machine prefix \\.\ followed by whatever namespace
            // WmiNamespace reports for this host.
            var scope = new ManagementScope("\\\\.\\" + WmiNamespace.GetVirtualizationNamespace());
            // Name on Msvm_ComputerSystem is matched against the GUID string, escaped so that a
            // quote inside it cannot end the literal early.
            var query = String.Format("select * from Msvm_ComputerSystem Where Name = '{0}'", EscapeWqlValue(vmGuid));
            var queryObject = new ObjectQuery(query);
            // Only the first match is used; if the query returns nothing, worker is null and the
            // check below throws.
            var worker = new ManagementObjectSearcher(scope, queryObject).Get().Cast<ManagementObject>().FirstOrDefault();

            if (worker == null)
            {
                // The message is an error code, then a |^| separator, then the GUID; the other
                // coded errors in this class follow the same form with a name or path.
                throw new Exception("ALTERR_HYPERVGENERALUTILITIES_001|^|" + vmGuid);
            }

            // EnabledState is read through its string form and parsed, so the result is an int
            // whatever numeric type WMI reports; a null property throws here.
            return int.Parse(worker["EnabledState"].ToString());
        }

        /// <summary>
        /// Asks the machine found by GUID to move to newState through its WMI RequestStateChange
        /// method and waits for any job that starts. Returns true when the call succeeds at once or
        /// its job ends with 0, and false for a failed job or any other ReturnValue; a machine that
        /// is not found or null out-parameters raise an exception instead. vmName is used only in
        /// log and error text.
        /// </summary>
        public static bool RequestStateChange(string vmName, string vmGuid, int newState, ILogProvider logger)
        {
            // A null logger is replaced with a BlankLogProvider so the Trace calls below never
            // dereference null.
            if(logger == null) logger = new BlankLogProvider();

            var scope = new ManagementScope("\\\\.\\" + WmiNamespace.GetVirtualizationNamespace());
            // The machine lookup uses the same scope that is later handed to the job wait.
            var worker = VirtualMachineSettings.GetTargetComputerByGuid(vmGuid, scope);

            if (worker == null)
            {
                throw new Exception("ALTERR_HYPERVGENERALUTILITIES_002|^|" + vmName);
            }

            // The parameter object comes from the machine's own WMI class, and only RequestedState
            // is filled in.
            var inParams = worker.GetMethodParameters("RequestStateChange");
            inParams["RequestedState"] = newState;

            var outParams = worker.InvokeMethod("RequestStateChange", inParams, null);

            if (outParams == null)
            {
                throw new Exception("ALTERR_HYPERVGENERALUTILITIES_003|^|" + vmName);
            }

            // ReturnValue is unboxed to uint, so the property must hold a 32-bit unsigned value;
            // any other boxed type throws InvalidCastException.
            switch ((uint)outParams["ReturnValue"])
            {
                case WmiJobStarted:
                    // Blocks until the created job finishes; 0 is taken as success, and any other
                    // number is logged as the error code before returning false.
                    int jobResult = WmiBase.WaitForJobCompletion(outParams, scope);

                    if (jobResult == 0)
                    {
                        logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("{0} state was changed successfully.",vmName));
                    }
                    else
                    {
                        logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Failed to change virtual system state of vm: {0}, error code = {1}",vmName, jobResult));
                        return false;
                    }
                    break;
                case WmiSuccess:
                    logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("{0} state was changed successfully.",vmName));
                    break;
                default:
                    // Any ReturnValue other than the two constants is logged with its value and
                    // reported as false without waiting.
                    logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Change virtual system state failed with error {0}", outParams["ReturnValue"]));
                    return false;
            }
            return true;
        }

        public static bool ShutDownVm(string vmGuid, bool force, string reason, out bool shutdownAvailable)
        {
            shutdownAvailable = false;
            return false;
        }

        /// <summary>
        /// Deletes the machine with the given GUID and returns whether that worked. Every exception
        /// is caught, logged and turned into false, so callers never see one. The namespace name
        /// decides the API: root\\virtualization uses DestroyVirtualSystem on
        /// Msvm_VirtualSystemManagementService, and any other namespace uses DestroySystem on the
        /// service returned by VirtualMachineSettings.
        /// </summary>
        public static bool DeleteVm(string vmGuid, string vmName, ILogProvider logger)
        {
            if (logger == null) logger = new BlankLogProvider();
            // result is assigned only on the null out-parameter path and in the catch; every other
            // path returns from inside the using blocks, which still disposes the WMI objects on
            // the way out.
            bool result;

            try
            {
                var wmiNamespace = WmiNamespace.GetVirtualizationNamespace();
                // The scope gets the bare namespace with no machine prefix, which targets the
                // local computer.
                var scope = new ManagementScope(wmiNamespace);
                // The comparison ignores case, and only this exact older namespace name selects
                // the DestroyVirtualSystem branch.
                if (wmiNamespace.Equals("root\\Virtualization", StringComparison.OrdinalIgnoreCase))
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "This VM is on a Win 2008 R2 or earlier");

                    using (var virtualSystemManagementServiceObject = WmiBase.GetServiceObject(scope, "Msvm_VirtualSystemManagementService"))
                    {
                        logger.Trace(MethodBase.GetCurrentMethod().Name, "ServiceObject retrieved");

                        using (var inParams = virtualSystemManagementServiceObject.GetMethodParameters("DestroyVirtualSystem"))
                        {
                            logger.Trace(MethodBase.GetCurrentMethod().Name, "Method Parameters retrieved");

                            using (var vm = VirtualMachineSettings.GetTargetComputerByGuid(vmGuid, scope))
                            {
                                logger.Trace(MethodBase.GetCurrentMethod().Name, "Target Computer retrieved by GUID");

                                // The older method takes the machine's WMI path as a string, while
                                // DestroySystem below takes the ManagementPath object itself.
                                inParams["ComputerSystem"] = vm.Path.Path;
                                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("VM Path: {0}", vm.Path.Path));

                                using (var outParams = virtualSystemManagementServiceObject.InvokeMethod("DestroyVirtualSystem", inParams, null))
                                {
                                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Destroy Virtual Machine Method Invoked");

                                    if (outParams == null)
                                    {
                                        logger.Trace(MethodBase.GetCurrentMethod().Name, "Out Params are null and therefore the VM cannot be destroyed");
                                        result = false;
                                    }
                                    else
                                    {
                                        // Here the result is checked by hand: 0 returns true at
                                        // once, a started job is waited on and its result decides,
                                        // and any other value returns false.
                                        switch ((uint)outParams["ReturnValue"])
                                        {
                                            case WmiSuccess:
                                                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("VM '{0}' was deleted successfully", vm["ElementName"]));
                                                return true;

                                            case WmiJobStarted:
                                                // Returning from inside this case still runs the
                                                // Dispose of every enclosing using block, in reverse
                                                // order.
                                                var jobResult = WmiBase.WaitForJobCompletion(outParams, scope);

                                                logger.Trace(MethodBase.GetCurrentMethod().Name, jobResult == 0
                                                                                                          ? string.Format("VM '{0}' was deleted asyncronously", vm["ElementName"])
                                                                                                          : string.Format("Failed to delete VM '{0}', error code = {1}", vmName, jobResult));
                                                return jobResult == 0;

                                            default:
                                                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Deletion of VM: '{0}' failed with error {1}", vmName, outParams["ReturnValue"]));
                                                return false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "This Virtual Machine is on a Win 2012 or newer");

                    // Three resources share one using statement; they are disposed in reverse
                    // order when the block is left by a return or an exception.
                    using (var vm = VirtualMachineSettings.GetTargetComputerByGuid(vmGuid, scope))
                    using (var service = VirtualMachineSettings.GetVirtualMachineManagementService(scope))
                    using (var inParams = service.GetMethodParameters("DestroySystem"))
                    {
                        inParams["AffectedSystem"] = vm.Path;
                        logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Deleting Virtual Machine \"{0}\" ({1})...", vm["ElementName"], vm["Name"]));

                        using (var outParams = service.InvokeMethod("DestroySystem", inParams, null))
                        {
                            // WmiBase.ValidateOutput handles the ReturnValue and any job wait in
                            // this branch, so success is whatever it reports for these
                            // out-parameters and scope.
                            if (WmiBase.ValidateOutput(outParams, scope))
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
            catch (Exception ex)
            {
                // The exception object goes to the logger with the machine name, and the method
                // reports false instead of rethrowing.
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("An exception occured while trying to delete VM: {0}", vmName), ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// <para>Get all the VMSnapshots this GUID has</para>
        /// </summary>
        /// <param name="vmGuid">The GUID to run the query against</param>
        /// <returns>A list if snapshots</returns>
        public static List<VirtualMachineSnapshot> GetVmSnapshots(string vmGuid)
        {
            var returnList = new List<VirtualMachineSnapshot>();
            // The v2 namespace is written literally here rather than taken from WmiNamespace, and
            // the GUID is matched against VirtualSystemIdentifier, so each settings object
            // carrying that identifier comes back to be filtered below.
            using (var mos = new ManagementObjectSearcher("root\\virtualization\\v2", "Select * from Msvm_VirtualSystemSettingData where VirtualSystemIdentifier = '" + EscapeWqlValue(vmGuid) + "'"))
            {
                foreach (ManagementBaseObject moItem in mos.Get())
                {
                    // Only entries whose ConfigurationFile begins with Snapshots, in any letter
                    // case, are kept; for example Snapshots\\x.xml is kept and Config\\x.xml is
                    // not. A null ConfigurationFile throws here.
                    if (moItem["ConfigurationFile"].ToString().StartsWith("Snapshots", StringComparison.OrdinalIgnoreCase))
                    {
                        returnList.Add(new VirtualMachineSnapshot
                        {
                            ConfigFilePath = moItem["ConfigurationFile"].ToString(),
                            ID = moItem["InstanceId"].ToString()
                        });
                    }
                }
            }
            // An unknown GUID or a machine with no matching entries gives an empty list, never
            // null.
            return returnList;
        }

        /// <summary>
        /// Looks up Msvm_ComputerSystem by Name and returns true only when some matching object has
        /// at least two OperationalStatus entries and the second one equals 32772. Every error is
        /// logged and swallowed, so a failed query, an unknown name or an unreadable property all
        /// give false.
        /// </summary>
        public static bool CheckSnapshotMergeStatus(string moduleName, ILogProvider logger)
        {
            if (logger == null) logger = new BlankLogProvider();

            try
            {
                var mos = new ManagementObjectSearcher(WmiNamespace.GetVirtualizationNamespace(), "select * from Msvm_ComputerSystem WHERE Name='" + EscapeWqlValue(moduleName) + "'");
                foreach (ManagementObject moItem in mos.Get())
                {
                    // The inner try lets one bad object be logged and skipped while the loop goes
                    // on to any other match.
                    try
                    {
                        // A missing property casts to a null array, and reading its Length then
                        // throws into the inner catch.
                        var operationalStatus = (UInt16[])(moItem["OperationalStatus"]);
                        // Index 1 is read only after the length check, so an array with a single
                        // entry returns false rather than throwing.
                        if (operationalStatus.Length > 1)
                        {
                            if (operationalStatus[1] == 32772)
                            {
                                return true;
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        logger.Trace(MethodBase.GetCurrentMethod().Name, "Error getting Merge status: " + exc.Message, exc);
                    }
                }
            }
            catch (Exception exc)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Error getting Merge status: " + exc.Message, exc);
            }
            return false;
        }

        /// <summary>
        /// Uses the same lookup as the merge check but returns true when ReplicationMode on any
        /// matching machine is greater than 1, so values 0 and 1 give false. Errors are logged and
        /// give false, the same as no match.
        /// </summary>
        public static bool CheckReplicationMode(string vmId, ILogProvider logger)
        {
            if (logger == null) logger = new BlankLogProvider();

            try
            {
                var mos = new ManagementObjectSearcher(WmiNamespace.GetVirtualizationNamespace(), "select * from Msvm_ComputerSystem WHERE Name='" + EscapeWqlValue(vmId) + "'");
                foreach (ManagementObject moItem in mos.Get())
                {
                    try
                    {
                        // The unboxing cast needs the property to hold a UInt16; null or another
                        // numeric type throws into the inner catch.
                        var replicationMode = (UInt16)(moItem["ReplicationMode"]);
                        if (replicationMode > 1)
                        {
                            return true;
                        }
                    }
                    catch (Exception exc)
                    {
                        logger.Trace(MethodBase.GetCurrentMethod().Name, "Error getting Replication mode: " + exc.Message, exc);
                    }
                }
            }
            catch (Exception exc)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Error getting Replication mode: " + exc.Message, exc);
            }
            return false;
        }

        /// <summary>
        /// Scans every Msvm_VirtualSystemSettingData object instead of filtering in WQL, and
        /// compares InstanceID with Microsoft: followed by the GUID, ignoring case. If more than
        /// one object matches, the last one read wins. No match throws, so the caller gets either a
        /// real value or an exception, never a default false.
        /// </summary>
        public static bool IsIncrementalBackupEnabled(string vmGuid)
        {
            // Null marks that nothing was found, which keeps that case apart from a found false.
            bool? isEnabled = null;
            {
                // The GUID is never placed in a query string here; the cost grows with the number
                // of settings objects on the host.
                ManagementObjectSearcher mos = new ManagementObjectSearcher(WmiNamespace.GetVirtualizationNamespace(), "SELECT * FROM Msvm_VirtualSystemSettingData");
                foreach (ManagementObject moItem in mos.Get())
                {
                    if (moItem["InstanceID"].ToString().Equals("Microsoft:" + vmGuid, StringComparison.OrdinalIgnoreCase))
                    {
                        // A null or non-bool property throws from this unboxing cast and leaves
                        // the method uncaught.
                        isEnabled = (bool)moItem["IncrementalBackupEnabled"];
                    }
                }
            }
            if (!isEnabled.HasValue)
            {
                throw new Exception("Cannot check IncrementalBackupEnabled for vmGuid = " + vmGuid + " because the GUID was not found.");
            }
            return isEnabled.Value;
        }

        //Use this to check if automount is turned off.
        private const string NOAUTOMOUNT_REG_KEY = "SYSTEM\\CurrentControlSet\\services\\mountmgr";
        /// <summary>
        /// Name of the value under the mountmgr key that CheckAutomountStatus reads.
        /// </summary>
        private const string NOAUTOMOUNT_REG_VALUE = "NoAutoMount";
        /// <summary>
        /// Reports the automount setting from the local-machine registry as KeyDoesNotExist,
        /// ValueDoesNotExist, On, or, after running mountvol /E, ValueIsZero. Any exception along
        /// the way is logged with its stack trace and returned as Error, so the caller always gets
        /// a status.
        /// </summary>
        public static AutomountStatus CheckAutomountStatus(ILogProvider logger)
        {
            if (logger == null) logger = new BlankLogProvider();
            try
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Checking Automount Registry Key");
                // The key is opened with write access, so a caller without that right ends in the
                // catch and gets Error rather than a read result.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(NOAUTOMOUNT_REG_KEY, true);
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Got Registry Key");
                if (key == null)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Key does not exist");
                    //One or more of the Keys don't exist.
                    return AutomountStatus.KeyDoesNotExist;
                }

                // A key that exists without this value is reported separately from a missing key.
                if (key.GetValue(NOAUTOMOUNT_REG_VALUE) == null)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Value does not exist");
                    //There is no such value
                    return AutomountStatus.ValueDoesNotExist;
                }

                // Only the exact string "1" counts as disabled. Any other stored value, including
                // 0 or 2, is reported as On.
                if (key.GetValue(NOAUTOMOUNT_REG_VALUE).ToString() != "1")
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Value is zero");
                    //Automount is enabled
                    return AutomountStatus.On;
                }

                logger.Trace(MethodBase.GetCurrentMethod().Name, "Value is non-zero.. starting process.");
                //Now we need to clean the mount points that were marked for deletion.
                Process proc = new Process();
                // UseShellExecute must be false for standard output to be redirected.
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.Arguments = "/E";
                proc.StartInfo.RedirectStandardOutput = true;
                // The full path is built from the system folder with a trailing separator added
                // and the name from FileAndFolderNames.Mountvol, so the file is not looked up
                // through PATH.
                proc.StartInfo.FileName = FileUtilities.AddFinalSlashToPath(Environment.GetFolderPath(Environment.SpecialFolder.System))
                    + FileAndFolderNames.Mountvol;

                proc.Start();
                // Output is read to the end before WaitForExit, so a full output pipe cannot stall
                // the child while this thread waits; the text itself is discarded.
                proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();

                // The exit code of the process is not checked. ValueIsZero (automount off) is
                // returned once it has exited.
                return AutomountStatus.ValueIsZero;
            }
            catch (Exception ex)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "EXCEPTION WHILE CHECKING AUTOMOUNT: " + ex.Message + ", " + ex.StackTrace);
                return AutomountStatus.Error;
            }
        }

        /// <summary>
        /// Sets the parent of a virtual hard disk to the specified Parent Hard Disk.
        /// </summary>
        /// <param name="childPath">Fully qualified path of the differential hard disk that is to be modified.</param>
        /// <param name="parentPath">
        /// Fully qualified path of the hard disk that is to be set as the parent to the hard disk at <paramref name="childPath"/>
        /// </param>
        /// <param name="force">Indicates that session recovery should select the newer file between HardDiskPath and the path stored in the HardDiskPathHash in the VHD.</param>
        public static void SetParentVirtualHardDisk(string childPath, string parentPath, bool force, bool ignoreIDMismatch = false)
        {
            // The OS version picks the API. On 2012 R2 and later, the v2 namespace and
            // SetParentVirtualHardDisk are used, ignoreIDMismatch is sent and force is not.
            // Otherwise, root\\virtualization and ReconnectParentVirtualHardDisk are used, force
            // is sent and ignoreIDMismatch is not. Both branches return normally only on success
            // and throw on null out-parameters, a failed job or any other ReturnValue.
            if (OsEnvironmentHelper.IsWindows2012R2OrAbove(AltEnvironment.EnvironmentInfo.Version))
            {
                // Declared outside the try so the finally can dispose whichever objects were
                // created before a failure.
                ManagementBaseObject inParameters = null;
                ManagementBaseObject outParameters = null;
                ManagementObject virtualSystemService = null;

                try
                {
                    var scope = new ManagementScope("root\\virtualization\\v2");

                    virtualSystemService = WmiBase.GetServiceObject(scope, "Msvm_ImageManagementService");
                    inParameters = virtualSystemService.GetMethodParameters("SetParentVirtualHardDisk");
                    inParameters["ParentPath"] = parentPath;
                    inParameters["ChildPath"] = childPath;
                    inParameters["LeafPath"] = null;
                    inParameters["IgnoreIDMismatch"] = ignoreIDMismatch;                    
                    outParameters = virtualSystemService.InvokeMethod("SetParentVirtualHardDisk", inParameters, null);

                    if (outParameters == null)
                    {
                        throw new Exception("ALTERR_HYPERVGENERALUTILITIES_103|^|" + childPath);
                    }

                    // A job result other than 0 and any unlisted ReturnValue both become
                    // exceptions that carry the child path and the number.
                    switch ((uint)outParameters["ReturnValue"])
                    {
                        case WmiJobStarted:
                            int jobResult = WmiBase.WaitForJobCompletion(outParameters, scope);
                            if (jobResult != 0)
                            {
                                throw new Exception("Unable to set parent for " + childPath + ". Error code = " + jobResult);
                            }
                            break;
                        case WmiSuccess:
                            break;
                        default:
                            throw new Exception("Unable to set parent for " + childPath + ". Error code = " + (uint)outParameters["ReturnValue"]);
                    }
                }
                finally
                {
                    // Each object is disposed only if it was assigned, so a failure in
                    // GetServiceObject or GetMethodParameters leaves the later ones null and
                    // skipped.
                    if (inParameters != null) inParameters.Dispose();
                    if (outParameters != null) outParameters.Dispose();
                    if (virtualSystemService != null) virtualSystemService.Dispose();
                }
            }
            else
            {
                ManagementBaseObject inParameters = null;
                ManagementBaseObject outParameters = null;
                ManagementObject virtualSystemService = null;

                try
                {
                    // This path uses the older namespace, which matches the older method name
                    // invoked below.
                    var scope = new ManagementScope("root\\virtualization");

                    virtualSystemService = WmiBase.GetServiceObject(scope, "Msvm_ImageManagementService");
                    inParameters = virtualSystemService.GetMethodParameters("ReconnectParentVirtualHardDisk");
                    inParameters["ParentPath"] = parentPath;
                    inParameters["ChildPath"] = childPath;
                    // force is sent only to this older method.
                    inParameters["Force"] = force;

                    outParameters = virtualSystemService.InvokeMethod("ReconnectParentVirtualHardDisk", inParameters, null);

                    if (outParameters == null)
                    {
                        throw new Exception("ALTERR_HYPERVGENERALUTILITIES_104|^|" + childPath);
                    }

                    // Result handling matches the newer branch: 0 returns, a started job must end
                    // with 0, and anything else throws.
                    switch ((uint)outParameters["ReturnValue"])
                    {
                        case WmiJobStarted:
                            int jobResult = WmiBase.WaitForJobCompletion(outParameters, scope);
                            if (jobResult != 0)
                            {
                                throw new Exception("Unable to set parent for " + childPath + ". Error code = " + jobResult);
                            }
                            break;
                        case WmiSuccess:
                            break;
                        default:
                            throw new Exception("Unable to set parent for " + childPath + ". Error code = " + (uint)outParameters["ReturnValue"]);
                    }
                }
                finally
                {
                    if (inParameters != null) inParameters.Dispose();
                    if (outParameters != null) outParameters.Dispose();
                    if (virtualSystemService != null) virtualSystemService.Dispose();
                }
            }
        }

        /// <summary>
        /// Merges the child disk into the parent through Msvm_ImageManagementService and waits for
        /// any job. Both OS branches call the same method with the same parameters and differ only
        /// in namespace. Success returns normally; failure throws with only the error code in the
        /// message, without the disk paths.
        /// </summary>
        public static void MergeVirtualHardDisk(string childPath, string parentPath)
        {
            if (OsEnvironmentHelper.IsWindows2012R2OrAbove(AltEnvironment.EnvironmentInfo.Version))
            {
                ManagementBaseObject inParameters = null;
                ManagementBaseObject outParameters = null;
                ManagementObject virtualSystemService = null;

                try
                {
                    var scope = new ManagementScope("root\\virtualization\\v2");

                    virtualSystemService = WmiBase.GetServiceObject(scope, "Msvm_ImageManagementService");
                    inParameters = virtualSystemService.GetMethodParameters("MergeVirtualHardDisk");
                    // The child is the merge source and the parent is the destination.
                    inParameters["SourcePath"] = childPath;
                    inParameters["DestinationPath"] = parentPath;
                    outParameters = virtualSystemService.InvokeMethod("MergeVirtualHardDisk", inParameters, null);

                    // 0 returns at once, a started job must end with 0, and any other ReturnValue
                    // throws with that value.
                    switch ((uint)outParameters["ReturnValue"])
                    {
                        case WmiJobStarted:
                            int jobResult = WmiBase.WaitForJobCompletion(outParameters, scope);

                            if (jobResult != 0)
                            {
                                throw new Exception(string.Format("Error code = {0}", jobResult));
                            }
                            break;
                        case WmiSuccess:
                            break;
                        default:
                            throw new Exception(string.Format("Error code = {0}", (uint)(outParameters["ReturnValue"])));
                    }
                }
                finally
                {
                    // Disposal runs out-parameters first, then in-parameters, then the service,
                    // each only if it was assigned.
                    if(outParameters != null) outParameters.Dispose();
                    if(inParameters != null) inParameters.Dispose();
                    if(virtualSystemService != null) virtualSystemService.Dispose();
                }
            }
            else
            {
                ManagementBaseObject inParameters = null;
                ManagementBaseObject outParameters = null;
                ManagementObject virtualSystemService = null;

                try
                {
                    // Hosts below 2012 R2 use the older namespace; the rest of the call is the
                    // same as in the branch above.
                    var scope = new ManagementScope("root\\virtualization");

                    virtualSystemService = WmiBase.GetServiceObject(scope, "Msvm_ImageManagementService");
                    inParameters = virtualSystemService.GetMethodParameters("MergeVirtualHardDisk");
                    inParameters["SourcePath"] = childPath;
                    inParameters["DestinationPath"] = parentPath;
                    outParameters = virtualSystemService.InvokeMethod("MergeVirtualHardDisk", inParameters, null);

                    switch ((uint)outParameters["ReturnValue"])
                    {
                        case WmiJobStarted:
                            int jobResult = WmiBase.WaitForJobCompletion(outParameters, scope);

                            if (jobResult != 0)
                            {
                                throw new Exception(string.Format("Error code = {0}", jobResult));
                            }
                            break;
                        case WmiSuccess:
                            break;
                        default:
                            throw new Exception(string.Format("Error code = {0}", (uint)(outParameters["ReturnValue"])));
                    }
                }
                finally
                {
                    if (outParameters != null) outParameters.Dispose();
                    if (inParameters != null) inParameters.Dispose();
                    if (virtualSystemService != null) virtualSystemService.Dispose();
                }
            }
        }
    }
}
