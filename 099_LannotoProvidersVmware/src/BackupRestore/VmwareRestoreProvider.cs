/*
 * Builds a new virtual machine on a vSphere host and hands out writable streams for its virtual
 * disks. The VM comes either from a serialized backup configuration or, when only disks are
 * restored, from per-disk sizes. The constructor validates input, opens a session and loads the
 * configuration. PrepareRestore must run next: it creates and renames the VM, re-reads its
 * configuration, lists its disks and takes a temporary snapshot, and GetRestoreStream depends on
 * all of these. ReleaseRestore reverts and removes that snapshot, renames the VM to its final or
 * failed name, optionally unregisters a disk-restore VM and disposes the session, so it is the
 * last call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Vmware.Helpers;
using Lannoto.Providers.Vmware.Vddk;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Vim25Api;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;

namespace Lannoto.Providers.Vmware.BackupRestore
{
    public partial class VmwareRestoreProvider : IVmwareRestoreProvider
    {
        /// <summary>
        /// A BlankLogProvider replaces a null argument, so this is never null after its assignment
        /// in the constructor.
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Opened in the constructor and disposed only through CloseSession in ReleaseRestore;
        /// every vSphere call in this class and in the streams it creates goes through it.
        /// </summary>
        private readonly SessionManager session;
        private readonly HostBase host;
        private readonly string vmName;
        private readonly bool isNicDisabled;
        private readonly string datastoreName;
        private readonly bool destroyVm;

        /// <summary>
        /// Starts as the backup or disk-restore configuration. PrepareRestore first edits it, then
        /// replaces it with the configuration read back from the newly created VM, so disk keys and
        /// the uuid later refer to the restored machine.
        /// </summary>
        private VirtualMachineConfigInfo backupVirtualMachineConfig;
        private VirtualMachineSnapshotInfo snapshotInfo;
        /// <summary>
        /// Passed unchanged to BuildConfigSpec; null means no list was supplied.
        /// </summary>
        private List<string> includedDisks;
        /// <summary>
        /// Set only from the constructor argument and forwarded as is to RestoreDiskHelper when no
        /// configuration stream is given.
        /// </summary>
        private IDictionary<string, LannotoTuple<long, string, int>> diskRestoreDiskSizesDatastoreName;
        /// <summary>
        /// True only when the configuration was built from disk sizes instead of a stream. It
        /// blocks the datastore override, is passed to CloneVirtualMachine and, together with
        /// destroyVm, makes ReleaseRestore unregister the VM.
        /// </summary>
        private bool restoringDisksSession;
        private readonly IVmwareControllerOptions vmwareControllerOptions;
        /// <summary>
        /// Set at the end of PrepareRestore; restore streams open disks against this snapshot, and
        /// ReleaseRestore reverts to it and removes it.
        /// </summary>
        public ManagedObjectReference VirtualMachineSnapshotMor { get; private set; }
        /// <summary>
        /// The created VM, set by PrepareRestore; while it is null, ReleaseRestore has nothing to
        /// revert, rename or unregister.
        /// </summary>
        public ManagedObjectReference RestoreVirtualMachineMor { get; private set; }
        public ManagedObjectReference OriginalVirtualMachineMor { get; private set; }
        /// <summary>
        /// Every VirtualDisk device of the created VM, filled by PrepareRestore;
        /// VmwareRestoreStream looks up its disk here by key.
        /// </summary>
        public List<VirtualDisk> VirtualMachineDisks { get; private set; }

        /// <summary>
        /// Either virtualMachineConfigMemoryStream or diskRestoreSizes must be non-null; when both
        /// are given, the stream wins and the session is not treated as a disk restore. Any
        /// failure, validation included, is logged and rethrown wrapped in a new Exception that
        /// keeps the original as its inner exception.
        /// </summary>
        public VmwareRestoreProvider(ILogProvider logProvider, HostBase host, string vmName, MemoryStream virtualMachineConfigMemoryStream, bool isNicDisabled, IVmwareControllerOptions vmwareControllerOptions, string datastoreName = null, List<string> includedDisks = null, IDictionary<string, LannotoTuple<long, string, int>> diskRestoreSizes = null, bool destroyVm = true)
        {
            var methodBase = MethodBase.GetCurrentMethod();
            var methodName = methodBase.Name;
            try
            {
                this.logProvider = logProvider ?? new BlankLogProvider();
                this.vmwareControllerOptions = vmwareControllerOptions;

                Log("Initialising VmwareRestoreProvider", methodName);

                // Fails only when both sources are missing; the exception names the stream
                // parameter even though diskRestoreSizes alone would also satisfy the check.
                if (virtualMachineConfigMemoryStream == null && diskRestoreSizes == null)
                {
                    throw new ArgumentNullException("virtualMachineConfigMemoryStream");
                }

                if (host == null)
                {
                    throw new ArgumentNullException("host");
                }

                if (string.IsNullOrEmpty(vmName))
                {
                    throw new ArgumentNullException("vmName");
                }

                Log("Initialising VmwareBackupProvider", methodName);

                Log("Printing Parameters:", methodName);
                Log("host.HostAddress: " + host.HostAddress, methodName);
                Log("host.SsoAddress: " + host.SsoAddress, methodName);
                Log("vmName: " + vmName, methodName);
                Log("isNicDisabled: " + (isNicDisabled ? "Yes" : "No"), methodName);
                Log("destroyVm: " + (destroyVm ? "Yes" : "No"), methodName);
                Log("datastoreName: " + datastoreName, methodName);

                if (host.HostPorts != null)
                {
                    Log("Ports:", methodName);
                    foreach (var port in host.HostPorts.ToList())
                    {
                        Log(port.ToString(CultureInfo.InvariantCulture), methodName);
                    }
                    Log("Ports Printed", methodName);
                }

                this.includedDisks = includedDisks;

                if (this.includedDisks != null)
                {
                    Log("Included Disks:", methodName);
                    foreach (var includedDisk in this.includedDisks)
                    {
                        Log(includedDisk.ToString(CultureInfo.InvariantCulture), methodName);
                    }
                    Log("Included Disks Printed", methodName);
                }
                else
                {
                    Log("No Excluded Disks", methodName);
                }

                Log("Parameters Printed", methodName);

                diskRestoreDiskSizesDatastoreName = diskRestoreSizes;

                this.host = host;
                this.vmName = vmName;
                this.isNicDisabled = isNicDisabled;
                // Null and empty are both stored as null.
                this.datastoreName = string.IsNullOrEmpty(datastoreName) ? null : datastoreName;
                this.destroyVm = destroyVm;

                session = CreateSession(host);

                Log("Session Initialised", methodName);

                if (virtualMachineConfigMemoryStream != null)
                {
                    backupVirtualMachineConfig = VirtualMachineHelper.DeserializeVirtualMachineConfig(virtualMachineConfigMemoryStream, null);
                }
                else
                {
                    // Without a saved configuration, one is built from the per-disk entries, the
                    // target datastore and the NIC setting, and the flag marks the rest of the
                    // session as a disk-only restore.
                    backupVirtualMachineConfig = RestoreDiskHelper.PrepareVmConfigForDiskRestore(diskRestoreDiskSizesDatastoreName, this.datastoreName, isNicDisabled, logProvider);
                    restoringDisksSession = true;
                }

                Log("Restore Provider Initialised", methodName);
            }
            catch (Exception ex)
            {
                Log("An exception occurred while starting restore provider", methodName, ex);
                throw new Exception("ALTERR_VMWARERESTOREPROVIDER_001", ex);
            }
        }

        /// <summary>
        /// Must follow the constructor and precede any GetRestoreStream call. nicWarning stays
        /// false unless BuildConfigSpec sets it. Every exception is logged and wrapped in a new
        /// Exception.
        /// </summary>
        public void PrepareRestore(out bool nicWarning)
        {
            var methodBase = MethodBase.GetCurrentMethod();
            var methodName = methodBase.Name;
            nicWarning = false;
            try
            {
                Log("Preparing Restore", methodName);

                // The change is made on the in-memory configuration before BuildConfigSpec runs,
                // so the created VM starts with its network cards set not to connect.
                if (isNicDisabled)
                {
                    Log("Must start with NIC disabled", methodName);
                    // Disable all NICs before we start the restore

                    foreach (var card in backupVirtualMachineConfig.hardware.device.OfType<VirtualEthernetCard>().ToList())
                    {
                        // A card without a connectable section cannot have startConnected cleared,
                        // so the whole restore is aborted.
                        if (card.connectable == null)
                        {
                            Log("Device.connectable cannot be null for an Ethernet device", methodName);
                            throw new Exception("ALTERR_VMWARERESTOREPROVIDER_002");
                        }
                        card.connectable.startConnected = false;
                        Log("NIC device found. Setting startConnected to false", methodName);
                    }
                }

                var vmdks = VirtualMachineHelper.GetVmdksData(backupVirtualMachineConfig, null).ToList();
                Log("VMDKs Data retrieved", methodName);

                var vmDatastore = VirtualMachineHelper.GetVmDatastore(backupVirtualMachineConfig);
                Log("VM Datastore retrieved", methodName);

                // Only full-VM restores apply the target datastore here; for disk restores it was
                // already passed in when the configuration was built in the constructor. Every
                // VMDK entry is repointed along with the VM's own datastore.
                if (!restoringDisksSession && !string.IsNullOrEmpty(datastoreName))
                {
                    Log("Overriding Datastore to " + datastoreName, methodName);

                    vmDatastore = datastoreName;

                    foreach (var vmdk in vmdks)
                    {
                        vmdk.Datastore = vmDatastore;
                        Log("VMDK " + vmdk.Key + " Datastore overridden", methodName);
                    }
                }

                VirtualMachineHelper.CloneVirtualMachine(backupVirtualMachineConfig, vmName, vmDatastore, vmdks, restoringDisksSession, null);
                Log("Virtual Machine Config Cloned", methodName);

                // The server's API version, read from the ServiceInstance content, is passed to
                // BuildConfigSpec together with the configuration edited above.
                var strVersion = DataAccessHelper.GetProperty(session, session.ServiceInstanceMor, "ServiceInstance", "content.about.apiVersion", logProvider).ToString();
                Log("API Version: " + strVersion, methodName);

                var configSpec = VirtualMachineHelper.BuildConfigSpec(backupVirtualMachineConfig, strVersion, vmwareControllerOptions.UseDefaultExtraConfig, out nicWarning, includedDisks, logProvider, session);
                Log("ConfigSpec Built and retrieved", methodName);

                ManagedObjectReference host = null, vmFolderProperty = null, resourcePoolMor = null;

                // Through a management server, the VM is placed on the named child host, in that
                // host's datacenter VM folder and resource pool. Otherwise host stays null and is
                // passed as null to CreateVM_Task, and the default VM folder and first resource
                // pool are used.
                if (this.host.UseManagementServerConnection)
                {
                    Log("Must restore to child host: " + this.host.HostName, methodName);
                    host = HostHelper.GetHostManagedObjectReferenceByHostName(session, this.host.HostName, logProvider);
                    Log("ChildHost MOR retrieved", methodName);

                    var datacenter = DatacenterHelper.GetHostDatacenterMorByHostName(session, this.host.HostName, logProvider);
                    Log("Datacenter MOR retrieved", methodName);

                    vmFolderProperty = DataAccessHelper.GetPropertyMor(session, datacenter, "Datacenter", "vmFolder");

                    resourcePoolMor = ResourcePoolHelper.GetHostResourcePoolMorByHostMor(session, host);
                }
                else
                {
                    Log("This should be a standalone ESX/i host or a vCenter server with 1 Datacenter. Default VM Folder will be used", methodName);
                    vmFolderProperty = DatacenterHelper.GetVmFolder(session, logProvider);

                    resourcePoolMor = ResourcePoolHelper.GetFirstResourcePool(session, logProvider);
                }

                // Both placement targets are passed to CreateVM_Task; if either is missing, the
                // restore stops before any VM is created.
                if (vmFolderProperty == null)
                {
                    Log("VM Folder MOR was not retrieved", methodName);
                    throw new Exception("ALTERR_VMWARERESTOREPROVIDER_003");
                }
                Log("VmFolder MOR retrieved", MethodBase.GetCurrentMethod().Name);

                if (resourcePoolMor == null)
                {
                    Log("Resource Pool MOR could not be retrieved", methodName);
                    throw new Exception("ALTERR_VMWARERESTOREPROVIDER_004");
                }
                Log("Resource Pool MOR retrieved", methodName);

                // Blocks until the creation task finishes and keeps the new VM's reference for
                // every later step.
                RestoreVirtualMachineMor = TaskHelper.WaitForTaskAndGetMor(session, session.VimService.CreateVM_Task(vmFolderProperty, configSpec, resourcePoolMor, host), logProvider);
                Log("Restore Virtual Machine MOR retrieved", methodName);

                var newName = vmName;
                // Example: " [Restoring]" is 12 characters, so maxLength is 68; a 75-character
                // name keeps its first 68 characters and becomes exactly 80 with the suffix.
                var maxLength = 80 - " [Restoring]".Length; //esx will not create a VM with name greater than 80 characters
                if (vmName.Length > maxLength)
                {
                    newName = vmName.Substring(0, maxLength);
                    Log("The maximum VM name supported by esx is 80 characters. VM name truncated from " + vmName + " to " + newName, methodName);
                }
                newName += " [Restoring]";

                // The suffix marks the VM as in progress until ReleaseRestore renames it again.
                TaskHelper.WaitForTask(session, session.VimService.Rename_Task(RestoreVirtualMachineMor, newName));
                Log("VM renamed", methodName);

                // From here on the class works with the created VM's configuration, whose device
                // keys and uuid are used by GetRestoreStream and GetRestoredVirtualMachineId.
                backupVirtualMachineConfig = (VirtualMachineConfigInfo)DataAccessHelper.GetProperty(session, RestoreVirtualMachineMor, "VirtualMachine", "config");
                Log("Backup Virtual Machine Config Retrieved", methodName);

                VirtualMachineDisks = new List<VirtualDisk>();
                // Only VirtualDisk devices are kept; VmwareRestoreStream matches its disk against
                // this list.
                var devices = ((VirtualMachineConfigInfo)DataAccessHelper.GetProperty(session, RestoreVirtualMachineMor, "VirtualMachine", "config")).hardware.device;

                Log("Devices retrieved", methodName);
                foreach (var device in devices)
                {
                    Log(string.Format("Processing Device: {0}", device.key), methodName);
                    if (device is VirtualDisk)
                    {
                        Log("Adding device since it is a VirtualDisk", methodName);
                        VirtualMachineDisks.Add((VirtualDisk)device);
                    }
                }

                // The new VM's snapshot tree, if any, is searched for a leftover temporary
                // snapshot with the fixed name, and that snapshot is removed before a new one is
                // taken.
                snapshotInfo = (VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(session, RestoreVirtualMachineMor, "VirtualMachine", "snapshot");
                Log("SnapshotInfo retrieved", methodName);
                // Delete any pre-existing temp backup snapshots
                if (snapshotInfo != null)
                {
                    Log("Searching for Vellarel Snapshot to delete it", methodName);
                    VirtualMachineHelper.DeleteSnapshot(session, "Vellarel_BACKUP_TEMP_SNAPSHOT_DO_NOT_MANUALLY_DELETE", snapshotInfo.rootSnapshotList);
                    Log("Vellarel Snapshot Deleted", methodName);
                }

                // Taken without memory and with quiescing requested; its reference is what the
                // restore streams and ReleaseRestore use.
                VirtualMachineSnapshotMor = TaskHelper.WaitForTaskAndGetMor(session, session.VimService.CreateSnapshot_Task(RestoreVirtualMachineMor, "Vellarel_BACKUP_TEMP_SNAPSHOT_DO_NOT_MANUALLY_DELETE", "Vellarel Temporary Backup Snapshot. This is required for Vellarel to perform the backup operation. Do not delete manually as this snapshot will be automatically deleted when Vellarel backup has been completed.", false, true), logProvider);
                Log("Restore Snapshot Created", methodName);

                Log("Restore has been prepared", methodName);
            }
            catch (Exception ex)
            {
                Log("An exception has occurred while preparing restore", methodName, ex);
                throw new Exception("ALTERR_VMWARERESTOREPROVIDER_005", ex);
            }
        }

        /// <summary>
        ///     Gets a writable restore stream for the virtual disk with the given key
        /// </summary>
        public Stream GetRestoreStream(string virtualDiskKey, HostOperatingSystemType hostOs)
        {
            // Keys are compared as invariant-culture decimal strings, so key 2000 matches "2000"
            // but not "02000". An error while building the stream is wrapped with the disk key,
            // then wrapped again by the outer handler. An unmatched key falls through to the
            // not-found exception below, which lies outside the try and is not wrapped.
            try
            {
                Log(string.Format("Getting RestoreStream of disk: {0}", virtualDiskKey), MethodBase.GetCurrentMethod().Name);
                foreach (var device in backupVirtualMachineConfig.hardware.device.OfType<VirtualDisk>().ToList())
                {
                    try
                    {
                        if (device.key.ToString(CultureInfo.InvariantCulture) == virtualDiskKey)
                        {
                            Log(string.Format("Returning new instance of VmwareRestoreStream"), MethodBase.GetCurrentMethod().Name);
                            return new VmwareRestoreStream(session, this, device, hostOs, vmwareControllerOptions);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(string.Format("An exception occurred while getting restore stream and processing disk: {0}", device.key), MethodBase.GetCurrentMethod().Name, ex);
                        throw new Exception("ALTERR_VMWARERESTOREPROVIDER_006|^|" + device.key, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(string.Format("An exception occurred while getting restore stream of virtual disk key: {0}", virtualDiskKey), MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWARERESTOREPROVIDER_007", ex);
            }

            Log(string.Format("VirtualDisk with key {0} not found", virtualDiskKey), MethodBase.GetCurrentMethod().Name);
            throw new Exception("ALTERR_VMWARERESTOREPROVIDER_008|^|" + virtualDiskKey);
        }

        /// <summary>
        /// Returns the uuid of the current configuration: the backup's before PrepareRestore, the
        /// created VM's after it.
        /// </summary>
        public string GetRestoredVirtualMachineId()
        {
            return backupVirtualMachineConfig.uuid;
        }

        /// <summary>
        /// Reads the clock of the server behind the session, not the local machine's clock.
        /// </summary>
        public DateTime GetServerTime()
        {
            Log(string.Format("Calling GetServerTime"), MethodBase.GetCurrentMethod().Name);
            return session.VimService.CurrentTime(session.ServiceInstanceMor);
        }

        /// <summary>
        /// Must be the last call because it ends by disposing the session. successful only affects
        /// the final name. Even after the early return or an exception, the finally block still
        /// renames the VM, unregisters a disk-restore VM when destroyVm is set and closes the
        /// session. Each of these steps is guarded, so a failure is logged and the next step still
        /// runs.
        /// </summary>
        public void ReleaseRestore(bool successful)
        {
            try
            {
                Log("Releasing Restore", MethodBase.GetCurrentMethod().Name);
                // With either reference missing there is no snapshot to revert, but the return
                // still passes through the finally block.
                if (VirtualMachineSnapshotMor == null || RestoreVirtualMachineMor == null)
                {
                    Log("VM does not exist", MethodBase.GetCurrentMethod().Name);
                    return;
                }

                // The VM is reverted to the snapshot first, and only then is the snapshot deleted
                // along with its children, with consolidation requested.
                TaskHelper.WaitForTaskAndGetMor(session, session.VimService.RevertToSnapshot_Task(VirtualMachineSnapshotMor, null, true));
                Log("Snapshot has been reversed", MethodBase.GetCurrentMethod().Name);

                TaskHelper.WaitForTaskAndGetMor(session, session.VimService.RemoveSnapshot_Task(VirtualMachineSnapshotMor, true, true));
                Log("Snapshot has been deleted", MethodBase.GetCurrentMethod().Name);

                Log("Restore Released", MethodBase.GetCurrentMethod().Name);
            }
            catch (Exception ex)
            {
                Log(string.Format("An exception occurred while releasing restore for VM: {0}", vmName), MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWARERESTOREPROVIDER_009", ex);
            }
            finally
            {
                // Mark the VM with failed tag regardless of exceptions that might have occured while reversing the snapshot
                try
                {
                    if (RestoreVirtualMachineMor != null)
                    {
                        // On success the VM gets back exactly vmName, which drops " [Restoring]";
                        // on failure " [Failed]" is appended, so "web01" becomes "web01 [Failed]".
                        string newName = vmName;
                        if (!successful)
                        {
                            newName += " [Failed]";
                        }
                        TaskHelper.WaitForTask(session, session.VimService.Rename_Task(RestoreVirtualMachineMor, newName));
                        Log("VM renamed", MethodBase.GetCurrentMethod().Name);
                    }
                }
                catch (Exception ex)
                {
                    Log("VM could not be renamed", MethodBase.GetCurrentMethod().Name, ex);
                }

                // Only a VM built for a disk-only restore is unregistered, and only when destroyVm
                // was left true; a failure is logged and not rethrown.
                if (restoringDisksSession && destroyVm)
                {
                    try
                    {
                        RemoveFromInventory();
                    }
                    catch (Exception ex)
                    {
                        Log("The temporary created VM for disk restore could not be removed", MethodBase.GetCurrentMethod().Name, ex);
                    }
                }
            
                // Closed last because the rename and unregister above still need the session.
                try
                {
                    Log("Closing Session", MethodBase.GetCurrentMethod().Name);
                    CloseSession();                } 
                catch(Exception ex) 
                {
                    Log("Failed to Close Session", MethodBase.GetCurrentMethod().Name, ex);
                }
            }
        }

        #region Helper Functions

        /// <summary>
        /// Called only from the finally block of ReleaseRestore.
        /// </summary>
        private void CloseSession()
        {
            if (session != null)
            {
                session.Dispose();
                Log("Session disposed", MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Each message goes to the trace log, labelled with this type and the caller's method
        /// name, with the exception attached when one is given. In an interactive process the text
        /// is also written to the console, without the exception.
        /// </summary>
        private void Log(string text, string methodName, Exception ex = null)
        {
            if (logProvider == null)
            {
                return;
            }

            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), text);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), text, ex);
            }

            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }

        /// <summary>
        /// Removes the created VM from the server inventory with UnregisterVM, which does not
        /// delete its files; a null reference is skipped. Failures are logged and replaced by a new
        /// exception.
        /// </summary>
        private void RemoveFromInventory()
        {
            try
            {
                if (this.RestoreVirtualMachineMor == null)
                {
                    Log("SKIPPING Unregister VM: " + this.vmName, MethodBase.GetCurrentMethod().Name);
                    return;
                }
                Log("Starting Unregister VM: " + this.vmName, MethodBase.GetCurrentMethod().Name);
                this.session.VimService.UnregisterVM(this.RestoreVirtualMachineMor);
                Log("Finished Unregister VM: " + this.vmName, MethodBase.GetCurrentMethod().Name);
            }
            catch (Exception ex)
            {
                Log("Unable to Unregister VM: " + this.vmName, MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWARERESTOREPROVIDER_011");
            }
        }
        #endregion Helper Functions
    }
}
