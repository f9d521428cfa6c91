/*
 * Controls one virtual machine and its Windows guest through the vSphere API. It checks power and
 * tools state, removes a named snapshot, installs and starts a service from an MSI, and exchanges
 * request and response files with that service or an agent. VirtualMachineMor must be set, either
 * by the constructor flag or by RemoveSnapshot, before guest calls or CheckVmStatus.
 * LoadGuestManagers must run before any guest file or process call, because those calls use the
 * manager references it caches. File data moves by HTTP PUT or GET to URLs from the guest file
 * manager, with '*' replaced by the session's host. Most failures are logged and rethrown as coded
 * exceptions that wrap the cause.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vim25Api;
using System.Net;
using System.Text;
using System.Threading;
using Lannoto.Providers.Vmware.Helpers;
using System.Reflection;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Interfaces.Logging;
using static Lannoto.Contracts.Data.Vmware.GuestHelper;

namespace Lannoto.Providers.Vmware.Guest
{
    /// <summary>
    /// Holds per-VM state in unsynchronized fields: the VM reference, the two guest manager
    /// references and the last snapshot tree. Every public method makes blocking service or HTTP
    /// calls, and several sleep or poll for seconds to minutes, so callers should not expect quick
    /// returns.
    /// </summary>
    public class GuestOperations
    {
        public Stream BackupDataStream { get; set; }
        public bool FullBackup { get; private set; }

        public VirtualMachineConfigInfo VirtualMachineConfig { get; private set; }

        /// <summary>
        /// Set by the constructor only when initializeVMMor is true, and reassigned on every
        /// RemoveSnapshot call. CheckVmStatus and every guest file or process call target this
        /// reference, so it must be non-null before they run.
        /// </summary>
        public ManagedObjectReference VirtualMachineMor { get; private set; }

        public ManagedObjectReference VMSnapshotMor { get; private set; }

        public string PreviousDiskChangeId { get; private set; }
        public string CurrentDiskChangeId { get; private set; }
        public string Filename { get; private set; }
        public bool ActiveDiskAreasSupported { get; private set; }
        public bool CbtEnabled { get; private set; }
        public long DiskCapacity { get; private set; }
        public int Key { get; private set; }

        public DateTime SnapshotCreateTime { get; set; }

        /// <summary>
        /// Provides the service proxy, the service content (property collector, guest operations
        /// manager, service instance) and the host name put into transfer URLs. The constructor
        /// rejects null.
        /// </summary>
        private readonly SessionManager session;
        /// <summary>
        /// Identifier passed to the UUID-based lookup in the constructor and in RemoveSnapshot. The
        /// constructor rejects null or empty values.
        /// </summary>
        private readonly string virtualMachineId;

        private ILogProvider logProvider;
        /// <summary>
        /// Snapshot tree last read by RemoveSnapshot; it stays null when the VM reported no
        /// snapshot property value.
        /// </summary>
        private VirtualMachineSnapshotInfo snapshotInfo;

        /// <summary>
        /// Guest file and process manager references, both null until LoadGuestManagers fills them.
        /// Methods that use them do not check for null themselves.
        /// </summary>
        private ManagedObjectReference guestFileManager;
        private ManagedObjectReference guestProcessManager;

        /// <summary>
        /// Validates the session and VM id before storing them, and throws coded exceptions for a
        /// null session or an empty id. With initializeVMMor true it also resolves the VM reference
        /// right away, which costs one service round trip.
        /// </summary>
        public GuestOperations(ILogProvider logProvider, SessionManager session, string virtualMachineId, bool initializeVMMor = false)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();

            // A missing log provider is replaced with a blank one, so later Log calls work without
            // a real provider.
            this.logProvider = logProvider ?? new BlankLogProvider();

            if (session == null)
            {
                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_001");
            }

            if (string.IsNullOrEmpty(virtualMachineId))
            {
                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_002");
            }

            this.session = session;
            this.virtualMachineId = virtualMachineId;

            // Without the flag, VirtualMachineMor stays null until RemoveSnapshot assigns it, and
            // CheckVmStatus would send a filter with a null object.
            if (initializeVMMor)
            {
                Log(methodBase, "Retrieving virtual machine MOR");
                VirtualMachineMor = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, virtualMachineId);
            }
        }

        /// <summary>
        /// Reads two VM properties in one property-collector request. poweredOn is true only for
        /// the poweredOn state, and toolsRunning only when the guest heartbeat status is green.
        /// Both out values start false, so an early throw never reports a stale true.
        /// </summary>
        public void CheckVmStatus(out bool poweredOn, out bool toolsRunning)
        {
            poweredOn = false;
            toolsRunning = false;

            // Counts how many of the two requested properties were actually found; it backs the
            // check after the loop.
            int propertyCounter = 0;

            PropertySpec propertySpec = new PropertySpec()
            {
                type = "VirtualMachine",
                pathSet = new[]
                    {
                        "runtime.powerState",
                        "guestHeartbeatStatus"
                    }
            };

            PropertySpec[] propSpecAry = { propertySpec };
            ObjectSpec objSpec = new ObjectSpec()
            {
                obj = VirtualMachineMor
            };

            ObjectSpec[] objSpecAry = { objSpec };

            // Create PropertyFilterSpec.
            PropertyFilterSpec propFilterSpec = new PropertyFilterSpec()
            {
                objectSet = objSpecAry,
                propSet = propSpecAry
            };

            PropertyFilterSpec[] propFilterSpecArray = { propFilterSpec };
            RetrievePropertiesExRequest request = new RetrievePropertiesExRequest(session.ServiceContent.propertyCollector, propFilterSpecArray, new RetrieveOptions());
            RetrievePropertiesExResponse response = session.VimService.RetrievePropertiesEx(request);

            if (response != null)
            {
                foreach (ObjectContent objectContent in response.returnval.objects)
                {
                    if (objectContent.propSet != null)
                    {
                        foreach (DynamicProperty property in objectContent.propSet)
                        {
                            // Properties are matched by the runtime type of their value, not by
                            // name. A ManagedEntityStatus value is taken as the heartbeat and a
                            // VirtualMachinePowerState value as the power state; values of any
                            // other type are ignored.
                            if (property.val is ManagedEntityStatus)
                            {
                                toolsRunning = (ManagedEntityStatus)property.val == ManagedEntityStatus.green;
                                propertyCounter++;
                            }
                            else if (property.val is VirtualMachinePowerState)
                            {
                                poweredOn = (VirtualMachinePowerState)property.val == VirtualMachinePowerState.poweredOn;
                                propertyCounter++;
                            }
                        }
                    }
                }
            }

            // A null response, or a response missing either property, leaves the count below 2.
            // The method then throws instead of returning the false defaults, which could not be
            // told apart from a real powered-off VM.
            if (propertyCounter != 2)
            {
                throw new Exception("Could not retrieve all the necessary properties to check VM status");
            }
        }

        /// <summary>
        /// Deletes the snapshot with the given name from the VM's snapshot tree. If the VM has no
        /// snapshot data the method returns without error. Any failure, including the
        /// null-reference case below, is logged and rethrown wrapped in a second coded exception.
        /// </summary>
        public void RemoveSnapshot(string snapshotName)
        {
            var methodBase = MethodBase.GetCurrentMethod();
            try
            {
                // The VM reference is looked up again on every call and stored in
                // VirtualMachineMor, so this call also prepares the instance for the guest
                // operations that follow.
                VirtualMachineMor = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, virtualMachineId);
                if (VirtualMachineMor == null)
                {
                    Log(methodBase, string.Format("MOR of Virtual Machine {0} is null", virtualMachineId));
                    throw new Exception("ALTERR_GUESTHELPEROPERATIONS_001" + "|^|" + virtualMachineId);
                }

                Log(methodBase, "Virtual Machine MOR retrieved");

                snapshotInfo = (VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(session, VirtualMachineMor, "VirtualMachine", "snapshot");
                // A null snapshot property means there is no tree to search, which counts as
                // success.
                if (snapshotInfo == null)
                    return;

                VirtualMachineHelper.DeleteSnapshot(session, snapshotName, snapshotInfo.rootSnapshotList);
            }
            catch (Exception e)
            {
                Log(methodBase, string.Format("Exception occurred while removing Vellarel snapshot"), e);
                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_002", e);
            }
        }
        /// <summary>
        /// Fetches the guest file and process manager references from the guestOperationsManager in
        /// one property-collector call and caches them in the two fields. Every push, list, start,
        /// move, read and transfer call below depends on this having run first.
        /// </summary>
        public void LoadGuestManagers()
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            try
            {
                Log(methodBase, "Retreiving guest managers");
                var propertyCollector = session.ServiceContent.propertyCollector;

                var propertyRetrieveRequest = new RetrievePropertiesExRequest(
                    propertyCollector,
                    new[]
                    { new PropertyFilterSpec()
                        {
                            objectSet = new[] { new ObjectSpec() { obj= session.ServiceContent.guestOperationsManager } },
                            propSet = new[] { new PropertySpec() { type = "GuestOperationsManager", pathSet = new[] { "fileManager", "processManager" } } }
                        }
                    },
                    new RetrieveOptions());

                var results = session.VimService.RetrievePropertiesEx(propertyRetrieveRequest);
                if (results == null)
                    throw new Exception("Could not retrieve guest managers");

                // Flattens the properties of all returned objects. Each expected name fills its
                // field, and any other name throws.
                foreach (var prop in results.returnval.objects.SelectMany(o => o.propSet))
                {
                    switch (prop.name)
                    {
                        case "fileManager":
                            guestFileManager = (ManagedObjectReference)prop.val;
                            break;
                        case "processManager":
                            guestProcessManager = (ManagedObjectReference)prop.val;
                            break;
                        // An unexpected property name aborts the load; the catch below then wraps
                        // the error in a coded exception.
                        default:
                            throw new Exception("Received invalid result for guest managers");
                    }
                }
            }
            catch (Exception ex)
            {
                Log(methodBase, "Error while retrieving guest managers", ex);
                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_003", ex);
            }
        }
        /// <summary>
        /// Uploads a local file to guestPath in the given VM. The transfer is opened with the
        /// file's length and overwrite set to true, and the bytes are sent by HTTP PUT. Failed
        /// uploads are retried after a one-second pause. The final failure is wrapped in a coded
        /// exception whose message ends with "|^|" and the file name.
        /// </summary>
        public void PushFileToGuest(ManagedObjectReference vm, GuestAuthentication guestAuth, string localPath, string guestPath, int retryCount = 3)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            try
            {
                Log(methodBase, "Pushing file data: " + localPath);

                var file = new FileInfo(localPath);
                // The size declared here comes from FileInfo before the file is read, so the file
                // must not change between this call and ReadAllBytes.
                var url = session.VimService.InitiateFileTransferToGuest(guestFileManager, vm, guestAuth, guestPath, new GuestWindowsFileAttributes(), file.Length, true);
                // Any '*' in the returned URL is replaced with session.VddkHost to make it
                // reachable from this machine.
                url = url.Replace("*", session.VddkHost);
                var data = File.ReadAllBytes(localPath);
                // retryCount counts retries, not attempts. For example, retryCount 3 allows 1 + 3
                // = 4 PUTs. Failures decrement the counter from 3 to 0, and the fourth failure
                // rethrows.
                var retriesLeft = retryCount;
                while (true)
                {
                    using (var client = new WebClient())
                    {
                        try
                        {
                            client.UploadData(new Uri(url), "PUT", data);
                        }
                        catch (Exception e)
                        {
                            Log(methodBase, "An error occurred while sending file data: " + localPath, e);
                            if (retriesLeft == 0)
                            {
                                // Rethrows the original exception. The outer catch then wraps it
                                // with the file name.
                                throw;
                            }
                            Thread.Sleep(1000);
                            Log(methodBase, "retries left: " + retriesLeft);
                            Log(methodBase, "Retrying upload");
                            retriesLeft--;

                            continue;
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_004" + "|^|" + Path.GetFileName(localPath), ex);
            }
        }
        /// <summary>
        /// Installs the guest service from a local MSI and starts it. The steps are: resolve the
        /// drop folder, uninstall and set aside any leftover installer there, push the MSI into a
        /// new temp directory, install it with msiexec, start the service with sc.exe, move the
        /// installer into the drop folder and delete the temp directory. On return, PID holds the
        /// sc.exe process id and guestPath holds a directory that has already been deleted.
        /// </summary>
        public void DeployGuestService(string pathToExecutable, string domain, string username, string password, out string guestPath, out long PID, bool attemptSmb = false)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            var auth = new NamePasswordAuthentication() { interactiveSession = false, username = string.IsNullOrEmpty(domain) ? username : (domain + "\\" + username), password = password };
            bool invalidCredentials;
            // The drop folder checks throw before the try block. They get neither cleanup nor the
            // 009 wrapper, and PID and guestPath are left unassigned for the caller.
            var dropFolder = BuildDropFolderPath(auth, out invalidCredentials);
            if (invalidCredentials)
            {
                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_016");
            }
            if (dropFolder == null)
            {
                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_010");
            }
            Log(methodBase, "Deploying guest service");
            PID = -1;
            guestPath = null;
            string guestFile = null;
            try
            {
                GuestListFileInfo lfi = null;
                try
                {
                    // Lists up to 50 entries matching the .msi pattern. Any failure, such as the
                    // folder not existing yet, is logged and leaves lfi null, which skips the
                    // leftover handling.
                    lfi = session.VimService.ListFilesInGuest(guestFileManager, VirtualMachineMor, auth, dropFolder, 0, 50, @".*\.msi$");
                }
                catch (Exception)
                {
                    Log(methodBase, "Did not find the drop folder on the guest");
                }
                //if there is a msi in dropfolder which was left after a crash, uninstall it and move the msi file aside
                if (lfi != null && lfi.files != null)
                {
                    for (int i = 0; i < lfi.files.Length; ++i)
                    {
                        // Only an exact, case-sensitive "VmToolsSetup.msi" match is treated as a
                        // leftover install; other MSI files are left alone.
                        if (lfi.files[i].path != "VmToolsSetup.msi") continue;
                        var msiPath = Path.Combine(dropFolder, lfi.files[i].path);
                        Log(methodBase, "Uninstalling msi in guest at: " + msiPath);
                        // Runs a quiet uninstall of the leftover package with no restart; the
                        // returned process id is polled below.
                        long uninstallPid = session.VimService.StartProgramInGuest(guestProcessManager, VirtualMachineMor, auth, new GuestProgramSpec()
                        {
                            arguments = "/qn /norestart /x \"" + msiPath + "\"",
                            programPath = @"msiexec.exe",
                            workingDirectory = dropFolder
                        });
                        Log(methodBase, "Uninstall process successfully started in guest with PID " + uninstallPid);
                        var uninstallStartTime = DateTime.UtcNow;
                        bool uninstallSucceeded = false;
                        // Polls once per second for up to one minute. The uninstall counts as
                        // finished as soon as the guest reports an exit code, whatever its value.
                        // A missing or ambiguous process entry aborts at once.
                        while (DateTime.UtcNow - uninstallStartTime < TimeSpan.FromMinutes(1))
                        {
                            var result = session.VimService.ListProcessesInGuest(new ListProcessesInGuestRequest(guestProcessManager, VirtualMachineMor, auth, new[] { uninstallPid }));
                            var procs = result.returnval;
                            if (procs == null)
                            {
                                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_005");
                            }
                            if (procs.Length != 1)
                            {
                                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_006");
                            }
                            if (procs[0].exitCodeSpecified)
                            {
                                uninstallSucceeded = true;
                                break;
                            }
                            Thread.Sleep(1000);
                        }
                        if (!uninstallSucceeded)
                        {
                            throw new Exception("ALTERR_GUESTHELPEROPERATIONS_007");
                        }
                        // Renames the leftover to ".deleted", overwriting, so that a later
                        // deployment does not find and uninstall it again.
                        session.VimService.MoveFileInGuest(guestFileManager, VirtualMachineMor, auth, msiPath, msiPath + ".deleted", true);
                    }
                }

                Log(methodBase, "Creating temporary directory in guest");
                // Creates a fresh uniquely named directory with the given prefix and suffix. Its
                // path is returned to the caller and used for the pushed MSI.
                guestPath = session.VimService.CreateTemporaryDirectoryInGuest(guestFileManager, VirtualMachineMor, auth, "vmbackup_vss", "_temp", null);
                Log(methodBase, "Temporary directory created at: " + guestPath);
                guestFile = Path.Combine(guestPath, "VmToolsSetup.msi");
                Log(methodBase, "Pushing exe file to guest");
                PushFileToGuest(VirtualMachineMor, auth, pathToExecutable, guestFile);
                Log(methodBase, "Starting process");
                // Quiet install of the pushed MSI. PID first holds the msiexec process id.
                PID = session.VimService.StartProgramInGuest(guestProcessManager, VirtualMachineMor, auth, new GuestProgramSpec()
                {
                    arguments = "/qn /norestart /i \"" + guestFile + "\"",
                    programPath = @"msiexec.exe",
                    workingDirectory = guestPath
                });
                Log(methodBase, "Process successfully started in guest with PID " + PID);

                var startTime = DateTime.UtcNow;
                bool succeeded = false;
                // Same one-minute, one-second poll as for the uninstall. Any exit code counts as
                // finished, and a timeout throws a separate code.
                while (DateTime.UtcNow - startTime < TimeSpan.FromMinutes(1))
                {
                    var result = session.VimService.ListProcessesInGuest(new ListProcessesInGuestRequest(guestProcessManager, VirtualMachineMor, auth, new[] { PID }));
                    var procs = result.returnval;
                    if (procs == null)
                    {
                        throw new Exception("ALTERR_GUESTHELPEROPERATIONS_005");
                    }
                    if (procs.Length != 1)
                    {
                        throw new Exception("ALTERR_GUESTHELPEROPERATIONS_006");
                    }
                    if (procs[0].exitCodeSpecified)
                    {
                        succeeded = true;
                        break;
                    }
                    Thread.Sleep(1000);
                }
                if (!succeeded)
                {
                    throw new Exception("ALTERR_GUESTHELPEROPERATIONS_008");
                }
                Log(methodBase, "starting service process");
                // PID is overwritten with the sc.exe process id, so that is the value the caller
                // finally receives.
                PID = session.VimService.StartProgramInGuest(guestProcessManager, VirtualMachineMor, auth, new GuestProgramSpec()
                {
                    arguments = "start VmToolsService.exe",
                    programPath = @"sc.exe",
                    workingDirectory = guestPath
                });
                Log(methodBase, "Process successfully started in guest with PID " + PID);
                startTime = DateTime.UtcNow;
                succeeded = false;
                // Waits up to one minute for sc.exe to exit. This confirms only that the start
                // command ended, not that the service is running.
                while (DateTime.UtcNow - startTime < TimeSpan.FromMinutes(1))
                {
                    var result = session.VimService.ListProcessesInGuest(new ListProcessesInGuestRequest(guestProcessManager, VirtualMachineMor, auth, new[] { PID }));
                    var procs = result.returnval;
                    if (procs == null)
                    {
                        throw new Exception("ALTERR_GUESTHELPEROPERATIONS_005");
                    }
                    if (procs.Length != 1)
                    {
                        throw new Exception("ALTERR_GUESTHELPEROPERATIONS_006");
                    }
                    if (procs[0].exitCodeSpecified)
                    {
                        succeeded = true;
                        break;
                    }
                    Thread.Sleep(1000);
                }
                if (!succeeded)
                {
                    throw new Exception("ALTERR_GUESTHELPEROPERATIONS_017");
                }
                // Fixed pauses around the final file moves; together they add seven seconds to
                // every successful deployment.
                Thread.Sleep(2000);
                Log(methodBase, "moving installer to drop folder");
                // The installer ends up in the drop folder as VmToolsSetup.msi. The leftover check
                // at the start of the next deployment looks for exactly this name.
                session.VimService.MoveFileInGuest(guestFileManager, VirtualMachineMor, auth, guestFile, Path.Combine(dropFolder, "VmToolsSetup.msi"), true);
                Log(methodBase, "Deleting temporary directory in guest");
                // Deletes the temp directory recursively. The guestPath out value still holds its
                // now-removed path.
                session.VimService.DeleteDirectoryInGuest(guestFileManager, VirtualMachineMor, auth, guestPath, true);
                Thread.Sleep(5000);
            }
            catch (Exception ex)
            {
                Log(methodBase, "An error occurred while deploying guest agent", ex);
                // Best-effort cleanup of the pushed MSI and temp directory, with errors swallowed
                // so the original error is reported. guestPath is cleared, but PID keeps whatever
                // process id was last started.
                try { if (guestFile != null) session.VimService.DeleteFileInGuest(guestFileManager, VirtualMachineMor, auth, guestFile); } catch (Exception) { }
                try { if (guestPath != null) session.VimService.DeleteDirectoryInGuest(guestFileManager, VirtualMachineMor, auth, guestPath, true); } catch (Exception) { }
                guestPath = null;

                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_009", ex);
            }
        }

        /// <summary>
        /// Lists every guest process (a null pid filter) and returns true if any process with
        /// exactly this name has no exit code yet, meaning it is still running. Every error is
        /// wrapped in a coded exception.
        /// </summary>
        public bool IsProcessRunningInGuest(string processName, GuestAuthentication guestAuth)
        {
            try
            {
                return session.VimService.ListProcessesInGuest(new ListProcessesInGuestRequest(guestProcessManager, VirtualMachineMor, guestAuth, null))
                    .returnval
                    .Where(x => x.name == processName)
                    .Any(x => !x.exitCodeSpecified);
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_009", ex);
            }
        }

        /// <summary>
        /// Sends one request to the guest service through files in serviceDropFolder. It uploads
        /// "&lt;operation&gt;.request" holding paramData, waits for a "responseavailable" marker,
        /// downloads "response" and renames both response files. It returns the downloaded bytes;
        /// every error is wrapped in a coded exception.
        /// </summary>
        public byte[] PerformGuestServiceOperation(string serviceDropFolder, GuestAuthentication guestAuth, GuestServiceOperation operation, byte[] paramData = null, TimeSpan timeout = default(TimeSpan), int retryCount = 1)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            // Negative retry counts become 0, which means exactly one attempt for both the upload
            // and the download.
            if (retryCount < 0) retryCount = 0;
            try
            {
                Log(methodBase, "Performing guest operation");
                // Rejects values outside the enum's defined members, for example an int cast to
                // the enum type, because the request file name is built from the member name.
                if (!Enum.IsDefined(typeof(GuestServiceOperation), operation))
                {
                    Log(methodBase, "Invalid service operation specified");
                    throw new Exception("ALTERR_GUESTHELPEROPERATIONS_011");
                }
                // The request file name is the enum member's name plus ".request"; the guest side
                // has to recognise that name.
                string file = operation.ToString();
                Log(methodBase, "Operation name: " + file);
                file += ".request";
                Log(methodBase, "Initiating request file to guest");
                string path = Path.Combine(serviceDropFolder, file);
                // The declared size must match the PUT body, so a null paramData is declared as 0
                // bytes and sent as an empty array below.
                string url = session.VimService.InitiateFileTransferToGuest(guestFileManager, VirtualMachineMor, guestAuth, path, new GuestWindowsFileAttributes(), paramData == null ? 0 : paramData.Length, true).Replace("*", session.VddkHost);
                Log(methodBase, "Sending request file to guest");
                Log(methodBase, "upload url: " + url);
                var retryLeft = retryCount;
                while (true)
                {
                    using (var client = new WebClient())
                    {
                        try
                        {
                            client.UploadData(new Uri(url), "PUT", paramData ?? new byte[0]);
                        }
                        catch (Exception ex)
                        {
                            Log(methodBase, "An error occurred while sending request file", ex);
                            if (retryLeft == 0)
                            {
                                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_012", ex);
                            }
                            Thread.Sleep(1000);
                            Log(methodBase, "retries left: " + retryLeft);
                            Log(methodBase, "Retrying upload");
                            retryLeft--;
                            continue;
                        }
                        break;
                    }
                }
                bool responseAvailable = false;
                // A default (zero) timeout means five minutes; an immediate-timeout value of zero
                // cannot be requested.
                if (timeout == default(TimeSpan))
                {
                    timeout = TimeSpan.FromMinutes(5);
                    Log(methodBase, "Using default timeout: " + timeout);
                }
                else
                {
                    Log(methodBase, "Using timeout: " + timeout);
                }
                Log(methodBase, "Waiting for response");
                var startTime = DateTime.UtcNow;
                while (true)
                {
                    // Polls the request file's directory for the marker. The server-side pattern
                    // narrows the listing, and the exact path check confirms the match.
                    var result = session.VimService.ListFilesInGuest(guestFileManager, VirtualMachineMor, guestAuth, Path.GetDirectoryName(path), 0, 50, "responseavailable");
                    if (result != null && result.files != null && result.files.FirstOrDefault(x => x.path == "responseavailable") != null)
                    {
                        responseAvailable = true;
                        break;
                    }
                    // The one-second sleep comes before the time check, so at least one poll
                    // always happens. For example, a 3-second timeout gives about three or four
                    // polls before giving up.
                    Thread.Sleep(1000);
                    if (DateTime.UtcNow - startTime >= timeout)
                    {
                        break;
                    }
                }
                if (!responseAvailable)
                {
                    Log(methodBase, "The request has timed out");
                    throw new Exception("ALTERR_GUESTHELPEROPERATIONS_013");
                }
                Log(methodBase, "Request has been processed");
                Log(methodBase, "Retrieving response");
                string guestFile = null;
                byte[] responseData;
                try
                {
                    // The response file name is fixed, so a request left unanswered earlier could
                    // be followed by that older response if the marker was not cleaned up.
                    guestFile = Path.Combine(serviceDropFolder, "response");
                    Log(methodBase, "Initiating response file download");
                    url = session.VimService.InitiateFileTransferFromGuest(guestFileManager, VirtualMachineMor, guestAuth, guestFile).url.Replace("*", session.VddkHost);
                    Log(methodBase, "Downloading response file");
                    Log(methodBase, "download url: " + url);
                    retryLeft = retryCount;
                    while (true)
                    {
                        using (var client = new WebClient())
                        {
                            try
                            {
                                // responseData is assigned only on a successful download; every
                                // other path exits the loop by throwing.
                                responseData = client.DownloadData(url); ;
                            }
                            catch (Exception ex)
                            {
                                Log(methodBase, "An error occurred while downloading response file", ex);
                                if (retryLeft == 0)
                                {
                                    throw new Exception("ALTERR_GUESTHELPEROPERATIONS_012", ex);
                                }
                                Thread.Sleep(1000);
                                Log(methodBase, "retries left: " + retryLeft);
                                Log(methodBase, "Retrying download");
                                retryLeft--;

                                continue;
                            }
                            break;
                        }
                    }
                }
                finally
                {
                    Log(methodBase, "Deleting response files if present");
                    // Renames both response files to ".deleted", with errors ignored, even after a
                    // failed download, so that the next request's poll does not see this
                    // response's marker.
                    try { session.VimService.MoveFileInGuest(guestFileManager, VirtualMachineMor, guestAuth, guestFile, guestFile + ".deleted", true); } catch (Exception) { }
                    try { session.VimService.MoveFileInGuest(guestFileManager, VirtualMachineMor, guestAuth, Path.Combine(serviceDropFolder, "responseavailable"), Path.Combine(serviceDropFolder, "responseavailable" + ".deleted"), true); } catch { }
                }
                Log(methodBase, "Response retrieved successfully");
                return responseData;
            }
            catch (Exception ex)
            {
                // Every failure, including the coded ones above, is wrapped once more as 014; the
                // specific code is kept in the inner exception.
                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_014", ex);
            }
        }
        /// <summary>
        /// Asks the server for its current time and discards the result. The only visible effects
        /// are the round trip itself and a log entry if it fails; exceptions are not passed on.
        /// </summary>
        public void ServerTime()
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            try
            {
                Log(methodBase, "Getting server time");
                session.VimService.CurrentTime(session.ServiceInstanceMor);
            }
            catch (Exception ex)
            {
                Log(methodBase, "An error occurred while getting server time", ex);
            }
        }
        /// <summary>
        /// Downloads three fixed agent log files from guestPath into targetPath, overwriting local
        /// copies. It keeps going after individual failures and throws once at the end, naming
        /// every file that failed.
        /// </summary>
        public void RetrieveAgentLogFiles(string guestPath, string targetPath, GuestAuthentication guestAuth)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            List<string> failed = new List<string>();

            string[] files = { "requester.log", "writer.log", "main.log" };
            foreach (var f in files)
            {
                string guestFilePath = Path.Combine(guestPath, f);
                string targetFilePath = Path.Combine(targetPath, f);

                try
                {
                    Log(methodBase, "Initiating file transfer from guest: " + f);
                    var response = session.VimService.InitiateFileTransferFromGuest(guestFileManager, VirtualMachineMor, guestAuth, guestFilePath); ;
                    using (var client = new WebClient())
                    {
                        Log(methodBase, "Downloading " + f);
                        client.DownloadFile(response.url.Replace("*", session.VddkHost), targetFilePath);
                    }
                }
                catch (Exception e)
                {
                    Log(methodBase, "Error while downloading " + f, e);
                    failed.Add(f);
                }
            }

            // The aggregate prefixes each name with ", " and Substring drops the first separator.
            // For example, failed names writer.log and main.log give ", writer.log, main.log",
            // which becomes "writer.log, main.log".
            if (failed.Any())
                throw new Exception("Failed to download agent log files: " + failed.Aggregate("", (x, y) => x + ", " + y).Substring(", ".Length));
        }


        /// <summary>
        /// Uses the same request, marker and response exchange as PerformGuestServiceOperation, but
        /// against guestPath and with no parameter data. The request file is always empty, so only
        /// its name carries the operation.
        /// </summary>
        public byte[] PerformGuestAgentOperation(string guestPath, GuestAuthentication guestAuth, GuestAgentOperation operation, TimeSpan timeout = new TimeSpan(), int retryCount = 1)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            if (retryCount < 0) retryCount = 0;
            try
            {
                Log(methodBase, "Performing guest operation");
                if (!Enum.IsDefined(typeof(GuestAgentOperation), operation))
                {
                    Log(methodBase, "Invalid guest operation specified");
                    throw new Exception("ALTERR_GUESTHELPEROPERATIONS_011");
                }
                string file = operation.ToString();
                Log(methodBase, "Operation name: " + file);
                file += ".request";
                Log(methodBase, "Initiating request file to guest");
                string path = Path.Combine(guestPath, file);
                // The zero size here must match the empty PUT body below.
                string url = session.VimService.InitiateFileTransferToGuest(guestFileManager, VirtualMachineMor, guestAuth, path, new GuestWindowsFileAttributes(), 0L, true).Replace("*", session.VddkHost);
                Log(methodBase, "Sending request file to guest");
                Log(methodBase, "upload url: " + url);
                var retryLeft = retryCount;
                while (true)
                {
                    using (var client = new WebClient())
                    {
                        try
                        {
                            client.UploadData(new Uri(url), "PUT", new byte[0]);
                        }
                        catch (Exception ex)
                        {
                            Log(methodBase, "An error occurred while sending request file", ex);
                            if (retryLeft == 0)
                            {
                                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_012", ex);
                            }
                            Thread.Sleep(1000);
                            Log(methodBase, "retries left: " + retryLeft);
                            Log(methodBase, "Retrying upload");
                            retryLeft--;
                            continue;
                        }
                        break;
                    }
                }
                bool responseAvailable = false;
                // As in PerformGuestServiceOperation, a zero timeout becomes five minutes.
                if (timeout == default(TimeSpan))
                {
                    timeout = TimeSpan.FromMinutes(5);
                    Log(methodBase, "Using default timeout: " + timeout);
                }
                else
                {
                    Log(methodBase, "Using timeout: " + timeout);
                }
                Log(methodBase, "Waiting for response");
                var startTime = DateTime.UtcNow;
                while (true)
                {
                    // The marker is looked for in the request file's directory, which is guestPath
                    // itself.
                    var result = session.VimService.ListFilesInGuest(guestFileManager, VirtualMachineMor, guestAuth, Path.GetDirectoryName(path), 0, 50, "responseavailable");
                    if (result != null && result.files != null && result.files.FirstOrDefault(x => x.path == "responseavailable") != null)
                    {
                        responseAvailable = true;
                        break;
                    }
                    Thread.Sleep(1000);
                    if (DateTime.UtcNow - startTime >= timeout)
                    {
                        break;
                    }
                }
                if (!responseAvailable)
                {
                    Log(methodBase, "The request has timed out");
                    throw new Exception("ALTERR_GUESTHELPEROPERATIONS_013");
                }
                Log(methodBase, "Request has been processed");
                Log(methodBase, "Retrieving response");
                string guestFile = null;
                byte[] responseData;
                try
                {
                    guestFile = Path.Combine(guestPath, "response");
                    Log(methodBase, "Initiating response file download");
                    url = session.VimService.InitiateFileTransferFromGuest(guestFileManager, VirtualMachineMor, guestAuth, guestFile).url.Replace("*", session.VddkHost);
                    Log(methodBase, "Downloading response file");
                    Log(methodBase, "download url: " + url);
                    retryLeft = retryCount;
                    while (true)
                    {
                        using (var client = new WebClient())
                        {
                            try
                            {
                                responseData = client.DownloadData(url); ;
                            }
                            catch (Exception ex)
                            {
                                Log(methodBase, "An error occurred while downloading response file", ex);
                                if (retryLeft == 0)
                                {
                                    throw new Exception("ALTERR_GUESTHELPEROPERATIONS_012", ex);
                                }
                                Thread.Sleep(1000);
                                Log(methodBase, "retries left: " + retryLeft);
                                Log(methodBase, "Retrying download");
                                retryLeft--;

                                continue;
                            }
                            break;
                        }
                    }
                }
                finally
                {
                    Log(methodBase, "Deleting response files if present");
                    // Renames the response and marker files to ".deleted" whether or not the
                    // download worked, so the next call starts without a stale marker.
                    try { session.VimService.MoveFileInGuest(guestFileManager, VirtualMachineMor, guestAuth, guestFile, guestFile + ".deleted", true); } catch (Exception) { }
                    try { session.VimService.MoveFileInGuest(guestFileManager, VirtualMachineMor, guestAuth, Path.Combine(guestPath, "responseavailable"), Path.Combine(guestPath, "responseavailable" + ".deleted"), true); } catch { }
                }
                Log(methodBase, "Response retrieved successfully");
                return responseData;
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_014", ex);
            }
        }
        /// <summary>
        /// Downloads log.txt from guestPath and returns it as text. Any failure is logged and
        /// returns null instead of throwing, so callers must handle a null result.
        /// </summary>
        public string RetrieveLogFile(string guestPath, GuestAuthentication guestAuth)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            Log(methodBase, "Retreiving guest agent log file");
            var guestFile = Path.Combine(guestPath, "log.txt");

            try
            {
                byte[] result;
                var response = session.VimService.InitiateFileTransferFromGuest(guestFileManager, VirtualMachineMor, guestAuth, guestFile);
                using (var client = new WebClient())
                {
                    result = client.DownloadData(response.url.Replace("*", session.VddkHost));
                }

                // ASCII decoding turns any byte above 127 into '?', so non-ASCII log text is not
                // kept.
                return Encoding.ASCII.GetString(result);
            }
            catch (Exception ex)
            {
                Log(methodBase, "Error while retreiving guest agent log file", ex);
                return null;
            }
        }

        /// <summary>
        /// Writes a trace entry, with the exception when one is given. In an interactive process it
        /// also echoes the text, but not the exception, to the console.
        /// </summary>
        private void Log(MethodBase methodBase, string text, Exception ex = null)
        {
            if (logProvider != null)
            {
                if (ex == null)
                    logProvider.Trace(this, methodBase, text);
                else
                    logProvider.Trace(this, methodBase, text, ex);

                if (Environment.UserInteractive)
                    Console.WriteLine(text);
            }
        }

        /// <summary>
        /// Reads the guest's ProgramData variable and appends a fixed vendor subfolder to build the
        /// service drop folder. It returns null when the variable is not returned as exactly one
        /// entry, or on any error. invalidCredentials is set only when the error message starts
        /// with "failed to authenticate", ignoring case.
        /// </summary>
        public string BuildDropFolderPath(GuestAuthentication guestAuth, out bool invalidCredentials)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            
            invalidCredentials = false;

            try
            {

                var result = session.VimService.ReadEnvironmentVariableInGuest(new ReadEnvironmentVariableInGuestRequest(guestProcessManager, VirtualMachineMor, guestAuth, new[] { "ProgramData" }));
                var path = result.returnval;
                if (path == null || path.Length != 1)
                {
                    return null;
                }
                // Entries come back as "NAME=value", so the text after the first '=' is taken. For
                // example, "ProgramData=C:\ProgramData" gives "C:\ProgramData" before the
                // subfolder is appended. Without an '=', IndexOf returns -1 and the whole string
                // is used.
                return Path.Combine(path[0].Substring(path[0].IndexOf('=') + 1), @"Vellarel\VMToolsService");
            }
            catch (Exception e)
            {
                this.Log(methodBase, "Could not retrieve drop folder path", e);

                // Credential failures are recognised only from the message text; any other failure
                // leaves invalidCredentials false and returns null.
                if (e.Message.ToLowerInvariant().StartsWith("failed to authenticate"))
                {
                    this.Log(methodBase, "The exception appears to mean that invalid credentials were supplied");
                    invalidCredentials = true;
                }
                
                return null;
            }
        }

        /// <summary>
        /// Treats the guest as 64-bit when reading PROGRAMW6432 returns exactly one entry. A null
        /// or empty result returns false. A service error throws a coded exception that does not
        /// carry the cause.
        /// </summary>
        public bool IsOS64bit(GuestAuthentication guestAuth)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            try
            {
                var result = session.VimService.ReadEnvironmentVariableInGuest(new ReadEnvironmentVariableInGuestRequest(guestProcessManager, VirtualMachineMor, guestAuth, new[] { "PROGRAMW6432" }));
                var path = result.returnval;
                if (path == null || path.Length != 1)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log(methodBase, "Could not check os type", ex);
                // The original exception is logged above but not attached, so callers see only the
                // code.
                throw new Exception("ALTERR_GUESTHELPEROPERATIONS_015");
            }
        }
    }
}
