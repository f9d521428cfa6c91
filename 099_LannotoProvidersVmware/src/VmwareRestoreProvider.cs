/*
 * Restores a VMware virtual machine from a serialized backup configuration and exposes the created
 * VM, its disks and a temporary snapshot to restore streams. The constructor checks its arguments,
 * opens a session to the host using the host's credentials and deserializes the saved
 * configuration. PrepareRestore must run next: it adjusts that configuration, creates the VM in a
 * resolved folder and resource pool, records its disks and takes a fresh temporary snapshot.
 * GetRestoreStream then hands out one VmwareRestoreStream per disk key, sharing this provider's
 * session. ReleaseRestore reverts to and removes the snapshot, turns change tracking back on and
 * closes the session; failures are logged and rethrown wrapped in exceptions carrying ALTERR
 * codes.
 */
namespace Lannoto.Providers.Vmware
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.Vmware;
    using Lannoto.Contracts.Interfaces.Controllers.Helpers;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Providers.Vmware.Helpers;

    using VimApi;

    /// <summary>
    /// The Vmware restore provider.
    /// </summary>
    public class VmwareRestoreProvider : IVmwareRestoreProvider
    {
        /// <summary>
        /// The lannoto backup snapshot name.
        /// </summary>
        private const string LannotoBackupSnapshotName = "LANNOTO_BACKUP_TEMP_SNAPSHOT_DO_NOT_MANUALLY_DELETE";

        /// <summary>
        /// The lannoto backup snapshot description.
        /// </summary>
        private const string LannotoBackupSnapshotDescription = "Lannoto Temporary Backup Snapshot. This is required for Lannoto to perform the backup operation. Do not delete manually as this snapshot will be automatically deleted when Lannoto backup has been completed.";

        /// <summary>
        /// The log provider.
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// The current session.
        /// </summary>
        private readonly SessionManager session;

        /// <summary>
        /// The configuration host.
        /// </summary>
        private readonly Host host;

        /// <summary>
        /// The virtual machine name.
        /// </summary>
        private readonly string vmName;

        /// <summary>
        /// Is NIC disabled.
        /// </summary>
        private readonly bool isNicDisabled;

        /// <summary>
        /// The childhost.
        /// </summary>
        private readonly Host childHost;

        /// <summary>
        /// The datastore name.
        /// </summary>
        private readonly string datastoreName;

        /// <summary>
        /// The backup virtual machine configuration.
        /// </summary>
        private VirtualMachineConfigInfo backupVirtualMachineConfig;

        /// <summary>
        /// The snapshot information.
        /// </summary>
        private VirtualMachineSnapshotInfo snapshotInfo;

        /// <summary>
        /// The virtual machine id.
        /// </summary>
        private string virtualMachineId;

        /// <summary>
        /// The managed object reference in VMware to the virtual machine snapshot.
        /// </summary>
        public ManagedObjectReference VirtualMachineSnapshotMor { get; private set; }

        /// <summary>
        /// The managed object reference in VMware to the virtual machine being restored.
        /// </summary>
        public ManagedObjectReference RestoreVirtualMachineMor { get; private set; }

        /// <summary>
        /// The managed object reference in VMware to the original virtual machine being backed up.
        /// </summary>
        public ManagedObjectReference OriginalVirtualMachineMor { get; private set; }

        /// <summary>
        /// Gets the virtual disks associated with the virtual machine.
        /// </summary>
        public List<VirtualDisk> VirtualMachineDisks { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="VmwareRestoreProvider"/> class.
        /// </summary>
        /// <param name="logProvider">
        /// The log Provider.
        /// </param>
        /// <param name="host">
        /// The configuration host.
        /// </param>
        /// <param name="vmName">
        /// The virtual machine name.
        /// </param>
        /// <param name="virtualMachineConfigMemoryStream">
        /// The Virtual Machine Config Memory Stream.
        /// </param>
        /// <param name="isNicDisabled">
        /// Is the NIC disabled.
        /// </param>
        /// <param name="childHost">
        /// The child host.
        /// </param>
        /// <param name="datastoreName">
        /// The datastore name.
        /// </param>
        public VmwareRestoreProvider(ILogProvider logProvider, Host host, string vmName, MemoryStream virtualMachineConfigMemoryStream, bool isNicDisabled, Host childHost = null, string datastoreName = null)
        {
            // Any failure here, the argument checks included, surfaces as
            // ALTERR_VMWARERESTOREPROVIDER_001, so a caller sees the ArgumentNullException only as
            // the inner exception.
            try
            {
                // Assigned before anything can throw, so the log provider is set before the
                // argument checks below, and the catch block can log their failures.
                this.logProvider = logProvider ?? new BlankLogProvider();

                if (virtualMachineConfigMemoryStream == null)
                {
                    throw new ArgumentNullException("virtualMachineConfigMemoryStream");
                }

                if (host == null)
                {
                    throw new ArgumentNullException("host");
                }

                // An empty name is rejected too, and it is still reported as an
                // ArgumentNullException.
                if (String.IsNullOrEmpty(vmName))
                {
                    throw new ArgumentNullException("vmName");
                }

                this.host = host;
                this.vmName = vmName;
                this.isNicDisabled = isNicDisabled;
                this.childHost = childHost;
                // Normalises an empty datastore name to null, so PrepareRestore treats both the
                // same way and keeps the datastore recorded in the backup configuration.
                this.datastoreName = string.IsNullOrEmpty(datastoreName) ? null : datastoreName;
                // The session opened here is the only one this instance uses; every later VMware
                // call and every restore stream go through it until ReleaseRestore disposes it.
                this.session = this.CreateSession(host);
                // This object is mutated by PrepareRestore (the NIC flags) and is then replaced
                // there by the configuration of the newly created VM.
                this.backupVirtualMachineConfig = VirtualMachineHelper.DeserializeVirtualMachineConfig(virtualMachineConfigMemoryStream, null);
            }
            catch (Exception ex)
            {
                // The original exception is not passed to the log; it reaches callers only as the
                // inner exception of the one thrown next.
                this.Log("An exception occured while starting restore provider", MethodBase.GetCurrentMethod().Name);
                throw new Exception("ALTERR_VMWARERESTOREPROVIDER_001", ex);
            }
        }

        /// <summary>
        /// Prepares the restore operation for a Virtual Machine.
        /// </summary>
        public void PrepareRestore()
        {
            try
            {
                this.Log(string.Format("Starting to prepare restore"), MethodBase.GetCurrentMethod().Name);

                // The cards are edited in place on the deserialized configuration, so the config
                // spec built further down from the same object carries startConnected = false for
                // every card.
                if (this.isNicDisabled)
                {
                    this.Log("Must start with NIC disabled", MethodBase.GetCurrentMethod().Name);
                    // OfType selects VirtualEthernetCard devices and any of their subtypes;
                    // devices of other kinds are left untouched.
                    var ethernetCards = this.backupVirtualMachineConfig.hardware.device.OfType<VirtualEthernetCard>().ToList();
                    foreach (var card in ethernetCards)
                    {
                        // A single card without a connectable section aborts the whole
                        // preparation; the outer catch rewraps this as
                        // ALTERR_VMWARERESTOREPROVIDER_005, with 002 as the inner exception.
                        if (card.connectable == null)
                        {
                            this.Log("Device.connectable cannot be null for an ethernet device", MethodBase.GetCurrentMethod().Name);
                            throw new Exception("ALTERR_VMWARERESTOREPROVIDER_002");
                        }

                        card.connectable.startConnected = false;
                        this.Log("NIC device found. Setting startConnected to false", MethodBase.GetCurrentMethod().Name);
                    }
                }

                // Disk data is taken from the backup configuration. With no datastore override,
                // the datastore reported for the configuration is used and the disk entries keep
                // their own values.
                var vmDisksData = VirtualMachineHelper.GetVmdksData(this.backupVirtualMachineConfig, null);
                var datastoreNameToUse = VirtualMachineHelper.GetVmDatastore(this.backupVirtualMachineConfig);
                if (!string.IsNullOrEmpty(this.datastoreName))
                {
                    // With an override every disk is pointed at that single datastore. For
                    // example, disks recorded on two datastores both get the override name.
                    datastoreNameToUse = this.datastoreName;
                    foreach (var vmDisk in vmDisksData)
                    {
                        vmDisk.Datastore = datastoreNameToUse;
                    }
                }

                // Receives the restore name, the chosen datastore and the possibly rewritten disk
                // list; this happens before the VM itself is created below.
                VirtualMachineHelper.CloneVirtualMachine(this.backupVirtualMachineConfig, this.vmName, datastoreNameToUse, vmDisksData, null);

                this.Log(string.Format("RestoreVirtualMachine MOR has been retrieved"), MethodBase.GetCurrentMethod().Name);

                // The server's API version string is read from the service instance and passed on,
                // so the config spec is built knowing which API version the server reports.
                var serviceInstanceApiType = DataAccessHelper.GetProperty(this.session, this.session.ServiceInstanceMor, "ServiceInstance", "content.about.apiVersion", this.logProvider).ToString();
                var virtualMachineConfigSpec = VirtualMachineHelper.BuildConfigSpec(this.backupVirtualMachineConfig, serviceInstanceApiType, null);
                this.Log("ConfigSpec Built and retrieved", MethodBase.GetCurrentMethod().Name);

                // Without a child host, hostSystemMor stays null, and CreateVM_Task receives no
                // explicit host.
                ManagedObjectReference hostSystemMor = null;
                ManagedObjectReference vmFolderMor = null;
                if (this.childHost != null)
                {
                    this.Log(string.Format("Must restore to child host: {0}", this.childHost.HostAddress), MethodBase.GetCurrentMethod().Name);
                    // The host and its datacenter are both looked up by the child host's address;
                    // the VM folder used is that datacenter's vmFolder property.
                    hostSystemMor = HostHelper.GetHostManagedObjectReferenceByHostName(this.session, this.childHost.HostAddress, this.logProvider);

                    var datacenterMor = DatacenterHelper.GetHostDatacenterMorByHostName(this.session, this.childHost.HostAddress, this.logProvider);
                    vmFolderMor = DataAccessHelper.GetPropertyMor(this.session, datacenterMor, "Datacenter", "vmFolder", null);
                }
                else
                {
                    this.Log(string.Format("This should be a standalone ESX/i host or a vCenter server with 1 Datacenter. Default VM Folder will be used"), MethodBase.GetCurrentMethod().Name);
                    // Otherwise the folder comes from DatacenterHelper.GetVmFolder; the log line
                    // above expects a standalone host or a single-datacenter vCenter.
                    vmFolderMor = DatacenterHelper.GetVmFolder(this.session, this.logProvider);
                }

                // Either branch can yield null, so the check sits after both branches.
                if (vmFolderMor == null)
                {
                    throw new Exception("ALTERR_VMWARERESTOREPROVIDER_003");
                }

                this.Log("VmFolder MOR retrieved", MethodBase.GetCurrentMethod().Name);

                // The resource pool is found without reference to the child host or the folder
                // chosen above.
                var resourcePoolMor = DatacenterHelper.GetFirstResourcePool(this.session, null);
                if (resourcePoolMor == null)
                {
                    throw new Exception("ALTERR_VMWARERESTOREPROVIDER_004");
                }

                this.Log("Resource Pool MOR retrieved", MethodBase.GetCurrentMethod().Name);

                // Waits for CreateVM_Task to finish and keeps the new VM's reference;
                // ReleaseRestore relies on this property together with the snapshot reference.
                this.RestoreVirtualMachineMor = TaskHelper.WaitForTaskAndGetMor(this.session, this.session.VimService.CreateVM_Task(vmFolderMor, virtualMachineConfigSpec, resourcePoolMor, hostSystemMor), null);
                // Replaces the backup configuration with the created VM's live configuration, so
                // GetRestoreStream later matches disk keys as assigned on the new VM rather than
                // those in the backup.
                this.backupVirtualMachineConfig = (VirtualMachineConfigInfo)DataAccessHelper.GetProperty(this.session, this.RestoreVirtualMachineMor, "VirtualMachine", "config", null);
                this.VirtualMachineDisks = new List<VirtualDisk>();

                // The configuration is fetched a second time to collect its VirtualDisk devices;
                // the list is recreated, so a repeated call does not append duplicates.
                var virtualDevices = ((VirtualMachineConfigInfo)DataAccessHelper.GetProperty(this.session, this.RestoreVirtualMachineMor, "VirtualMachine", "config", null)).hardware.device;
                foreach (var virtualDevice in virtualDevices)
                {
                    if (virtualDevice is VirtualDisk)
                    {
                        this.VirtualMachineDisks.Add((VirtualDisk)virtualDevice);
                    }
                }

                // The snapshot property can be null when the new VM has no snapshots, hence the
                // check before deleting.
                this.snapshotInfo = (VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(this.session, this.RestoreVirtualMachineMor, "VirtualMachine", "snapshot", null);

                if (this.snapshotInfo != null)
                {
                    // A snapshot carrying the temporary name is removed from the tree before a new
                    // one with the same name is taken.
                    VirtualMachineHelper.DeleteSnapshot(this.session, LannotoBackupSnapshotName, this.snapshotInfo.rootSnapshotList, null);
                }

                // CreateSnapshot_Task is called without memory and with quiescing; the resulting
                // snapshot reference is what ReleaseRestore reverts to and removes.
                this.VirtualMachineSnapshotMor = VirtualMachineHelper.WaitForTaskToCompleteAndGetSnapshotMor(this.session, this.session.VimService.CreateSnapshot_Task(this.RestoreVirtualMachineMor, LannotoBackupSnapshotName, LannotoBackupSnapshotDescription, false, true), null);

                this.Log(string.Format("Restore has been prepared"), MethodBase.GetCurrentMethod().Name);
            }
            catch (Exception ex)
            {
                this.Log(string.Format("An exception has occured while preparing restore"), MethodBase.GetCurrentMethod().Name, ex);
                // Every failure in preparation, including the specific codes above, reaches the
                // caller as ALTERR_VMWARERESTOREPROVIDER_005 wrapping the original.
                throw new Exception("ALTERR_VMWARERESTOREPROVIDER_005", ex);
            }
        }

        /// <summary>
        /// Gets the restore stream.
        /// </summary>
        /// <param name="virtualDiskKey">
        /// The virtual disk key.
        /// </param>
        /// <returns>
        /// The restore stream.
        /// </returns>
        public Stream GetRestoreStream(string virtualDiskKey)
        {
            try
            {
                this.Log(string.Format("Getting RestoreStream of disk: {0}", virtualDiskKey), MethodBase.GetCurrentMethod().Name);
                // Before PrepareRestore this searches the deserialized backup devices; after it,
                // the devices of the created VM.
                var virtualDevices = this.backupVirtualMachineConfig.hardware.device.OfType<VirtualDisk>().ToList();
                foreach (var virtualDisk in virtualDevices)
                {
                    try
                    {
                        // Keys are compared as invariant-culture decimal strings. For example, a
                        // disk with key 2000 matches "2000" but not "02000" or " 2000".
                        if (virtualDisk.key.ToString(CultureInfo.InvariantCulture) == virtualDiskKey)
                        {
                            this.Log(string.Format("Returning new instance of VmwareRestoreStream"), MethodBase.GetCurrentMethod().Name);
                            // The first matching disk is returned. The stream gets this provider
                            // and the shared session, so it depends on ReleaseRestore not having
                            // closed that session yet.
                            return new Streams.VmwareRestoreStream(this.session, this, virtualDisk);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.Log(string.Format("An exception occured while getting restore stream and processing disk: {0}", virtualDisk.key), MethodBase.GetCurrentMethod().Name, ex);
                        // The disk key is appended after the "|^|" separator. The outer catch then
                        // wraps this again, so callers see 007 with 006 nested inside.
                        throw new Exception("ALTERR_VMWARERESTOREPROVIDER_006|^|" + virtualDisk.key, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                this.Log(string.Format("An exception occured while getting restore stream of virtual disk key: {0}", virtualDiskKey), MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWARERESTOREPROVIDER_007", ex);
            }

            // Reached only when no disk has the key, including when the configuration has no
            // disks; 008 is thrown outside the try, so it is not rewrapped as 007.
            this.Log(string.Format("VirtualDisk with key {0} not found", virtualDiskKey), MethodBase.GetCurrentMethod().Name);
            throw new Exception("ALTERR_VMWARERESTOREPROVIDER_008");
        }

        /// <summary>
        /// Gets the server time.
        /// </summary>
        /// <returns>
        /// The Datetime related to the server time
        /// </returns>
        public DateTime GetServerTime()
        {
            this.Log(string.Format("Calling GetServerTime"), MethodBase.GetCurrentMethod().Name);
            // Asks the server for its current time through the shared session. Nothing is caught
            // here, so errors reach the caller unwrapped.
            return this.session.VimService.CurrentTime(this.session.ServiceInstanceMor);
        }

        /// <summary>
        /// Releases the restore operation.
        /// </summary>
        public void ReleaseRestore()
        {
            try
            {
                this.Log("Started ReleaseRestore", MethodBase.GetCurrentMethod().Name);

                // When preparation did not get as far as the snapshot, nothing is reverted or
                // reconfigured; only the session is closed.
                if (this.VirtualMachineSnapshotMor == null || this.RestoreVirtualMachineMor == null)
                {
                    this.CloseSession();
                    return;
                }

                // Reverting to the snapshot created while preparing the restore
                TaskHelper.WaitForTaskAndGetMor(this.session, this.session.VimService.RevertToSnapshot_Task(this.VirtualMachineSnapshotMor, null, true, true), null);
                // The revert runs while the snapshot still exists, so it must come before the
                // removal that follows.
                this.Log("Snapshot has been revered", MethodBase.GetCurrentMethod().Name);

                // Removing the snapshot together with its children
                TaskHelper.WaitForTaskAndGetMor(this.session, this.session.VimService.RemoveSnapshot_Task(this.VirtualMachineSnapshotMor, true, false, false), null);
                // Removal is requested with child snapshots included, and without the consolidate
                // option being specified.
                this.Log("Snapshot has been deleted", MethodBase.GetCurrentMethod().Name);

                // Re-setting change tracking to true to as a restored VM this has to be set again so future backups are CBT-enabled
                var restoredVirtualMachineConfigSpec = new VirtualMachineConfigSpec
                {
                    changeTrackingEnabled = true,
                    changeTrackingEnabledSpecified = true
                };

                // Only change tracking is set; the Specified flag is needed for the value to be
                // serialized, otherwise the reconfigure request would leave the setting unchanged.
                TaskHelper.WaitForTaskAndGetMor(this.session, this.session.VimService.ReconfigVM_Task(this.RestoreVirtualMachineMor, restoredVirtualMachineConfigSpec), null);

                // A second temporary snapshot, this time without quiescing, is created and removed
                // at once; the property is overwritten and afterwards refers to that removed
                // snapshot.
                this.VirtualMachineSnapshotMor = VirtualMachineHelper.WaitForTaskToCompleteAndGetSnapshotMor(this.session, this.session.VimService.CreateSnapshot_Task(this.RestoreVirtualMachineMor, LannotoBackupSnapshotName, LannotoBackupSnapshotDescription, false, false), null);
                this.Log("Snapshot Created", MethodBase.GetCurrentMethod().Name);
                TaskHelper.WaitForTaskAndGetMor(this.session, this.session.VimService.RemoveSnapshot_Task(this.VirtualMachineSnapshotMor, true, false, false), null);
                this.Log("Snapshot has been deleted", MethodBase.GetCurrentMethod().Name);

                // The session closes only after all the steps above succeed; restore streams
                // cannot use it after this point.
                this.CloseSession();
                this.Log("Restore Released", MethodBase.GetCurrentMethod().Name);
            }
            catch (Exception ex)
            {
                this.Log(string.Format("An exception occured while releasing restore for VM: {0}", this.vmName), MethodBase.GetCurrentMethod().Name, ex);
                // This reuses the constructor's code 001, so the code alone does not tell a failed
                // release from a failed construction.
                throw new Exception("ALTERR_VMWARERESTOREPROVIDER_001", ex);
            }
        }

        /// <summary>
        /// Creates a VMware <see cref="SessionManager"/>.
        /// Returns a SessionManger that will perform all VMware management operations.
        /// </summary>
        /// <param name="sessionHost">
        /// The session Host.
        /// </param>
        /// <returns>
        /// Returns a <see cref="SessionManager"/> used for VM management
        /// </returns>
        private SessionManager CreateSession(Host sessionHost)
        {
            this.Log(string.Format("Started to CreateSession"), MethodBase.GetCurrentMethod().Name);

            string username;
            string password;
            // Only network and user-account credentials are accepted. Any other type throws 009,
            // which the constructor rewraps as 001.
            switch (sessionHost.Credentials.CredentialType)
            {
                case CredentialTypes.NetworkCredential:
                    var networkCredential = (NetworkCredential)sessionHost.Credentials;
                    username = networkCredential.Username;
                    password = networkCredential.Password;
                    break;
                case CredentialTypes.UserAccountCredential:
                    var userAccountCredential = (UserAccountCredential)sessionHost.Credentials;
                    username = userAccountCredential.Username;
                    password = userAccountCredential.Password;
                    break;
                default:
                    throw new Exception("ALTERR_VMWARERESTOREPROVIDER_009");
            }

            // Only the username is checked; an empty or null password is passed on to
            // SessionManager as it is.
            if (String.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException("username");
            }

            if (String.IsNullOrEmpty(sessionHost.HostAddress))
            {
                throw new ArgumentNullException("sessionHost.HostAddress");
            }

            this.Log(string.Format("CreateSession done"), MethodBase.GetCurrentMethod().Name);
            // The returned manager is stored by the constructor and reused for every call until
            // CloseSession.
            return new SessionManager(sessionHost.HostAddress, username, password, this.logProvider);
        }

        /// <summary>
        /// Closes the current VMware session.
        /// </summary>
        private void CloseSession()
        {
            // Guards against a session that was never assigned. No flag is kept, so each call that
            // reaches this point calls Dispose.
            if (this.session != null)
            {
                this.session.Dispose();
                this.Log("Session disposed", MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Logs a message if logProvider is set.
        /// </summary>
        /// <param name="text">
        /// The text to Log.
        /// </param>
        /// <param name="methodName">
        /// The method Name.
        /// </param>
        /// <param name="ex">
        /// The exception that might be associated.
        /// </param>
        private void Log(string text, string methodName, Exception ex = null)
        {
            // The constructor sets a BlankLogProvider fallback, so this guard only returns early
            // if the provider is somehow unset.
            if (this.logProvider == null)
            {
                return;
            }

            // The overload that takes an exception is used only when one is supplied, so plain
            // messages carry no exception argument.
            if (ex == null)
            {
                this.logProvider.Trace(
                    this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), methodName, null),
                    text);
            }
            else
            {
                this.logProvider.Trace(
                    this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), methodName, null),
                    text,
                    ex);
            }

            // Messages are also echoed to the console when the process runs interactively, for
            // example from a command prompt rather than as a service.
            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }
    }
}
