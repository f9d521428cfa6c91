/*
 * Restores one virtual machine, identified by its guid, through the VssApi wrapper and then
 * repairs its configuration files under restorePath. The expected call order is RestoreVm, which
 * takes the shared VSS mutex and runs initialise, add, metadata and restore; then HandleLink,
 * which links configuration files into the common Hyper-V folder and sets file permissions when
 * needed; then EndRestore, and finally Terminate, which releases the mutex. Most methods report
 * failure through an out Exception with an ALTERR code that wraps the inner cause instead of
 * throwing. GetClusterOrMountPointFreeSpace is separate and reports free space for cluster paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.Utils;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Providers.HostManagement.Helpers;

namespace Lannoto.Providers.Vss
{
    /// <summary>
    /// Each instance serves a single VM guid and restore location set once in the constructor.
    /// </summary>
    public class VssRestoreProvider : IVssRestoreProvider
    {
        private readonly string guid;
        private readonly string restorePath;
        private readonly string vssLogFile;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// True while this instance owns HelperMethods.VssMutex, so that Terminate releases it only
        /// once and only if RestoreVm got as far as acquiring it.
        /// </summary>
        private bool mutexActive;

        public VssRestoreProvider(string guid, string restorePath, string vssLogFile, ILogProvider logger = null)
        {
            this.guid = guid;
            this.restorePath = restorePath;
            this.vssLogFile = vssLogFile;
            // A null logger is replaced by BlankLogProvider, so logProvider is never null after
            // construction.
            logProvider = logger ?? new BlankLogProvider();
            mutexActive = false;
        }

        /// <summary>
        /// Labels each trace with the runtime type name and the calling method name, and passes the
        /// exception on only when one is given.
        /// </summary>
        private void Log(string methodName, string message, Exception e = null)
        {
            if (logProvider != null)
            {
                var msgLabel = logProvider.GetTypeMethodLabel(GetType().ToString(), methodName);
                if (e == null)
                    logProvider.Trace(msgLabel, message);
                else
                    logProvider.Trace(msgLabel, message, e);
            }
        }

        /// <summary>
        /// On success the mutex is deliberately left held; it is released only by Terminate. If any
        /// step throws, error carries ALTERR_VSSRESTORE_001 wrapping the step's own code, and the
        /// mutex stays held with mutexActive true.
        /// </summary>
        public void RestoreVm(string passedBcd, string passedWmd, out Exception error)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            error = null;

            try
            {
                Log(methodName, "Entered: " + methodName);
                Log(methodName, "ATTEMPTING TO ACQUIRE MUTEX");
                try
                {
                    // Blocks with no timeout until the shared mutex is free, so only one holder at
                    // a time runs a VSS restore.
                    HelperMethods.VssMutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // Ownership is still granted to this thread when the previous holder exited
                    // without releasing it.
                    Log(methodName, "Mutex was abandoned by its previous holder; ownership acquired");
                }
                mutexActive = true;
                Log(methodName, "Mutex acquired");
                string xmlData;
                var tmpWmd = "";
                // An empty or null passedBcd selects the automatic case: a full backup components
                // document is built here and the metadata passed to SetMetadata stays empty, so
                // passedWmd is ignored.
                if (string.IsNullOrEmpty(passedBcd))
                {
                    //auto backup
                    xmlData =
                        "<BACKUP_COMPONENTS xmlns=\"x-schema:#VssComponentMetadata\" version=\"1.2\" snapshotSetId=\"e5e9343a-0ba8-4cfe-8929-729e0c87a08e\" bootableSystemStateBackup=\"no\" selectComponents=\"yes\" backupType=\"full\" partialFileSupport=\"no\">";
                    xmlData +=
                        "<WRITER_COMPONENTS xmlns=\"x-schema:#VssComponentMetadata\" instanceId=\"3cecd987-2b68-4299-8b76-28fa9dfc79c1\" writerId=\"66841cd4-6ded-4f4b-8f17-fd23f8ddc3de\" backupSchema=\"256\">";
                    // ReSharper disable once StringLiteralTypo
                    xmlData += "<COMPONENT componentName=\"" + guid + "\" componentType=\"filegroup\">";
                    // ReSharper disable once StringLiteralTypo
                    xmlData += "<BACKUP_METADATA xmlns=\"\" metadata=\"" + restorePath + "|" + "Virtual Machines" + "|" + guid +
                               "|" + "Backup Using Saved State" + ";\"/>;</COMPONENT></WRITER_COMPONENTS></BACKUP_COMPONENTS>";
                }
                else
                {
                    // A caller-supplied components document and writer metadata are passed through
                    // unchanged.
                    xmlData = passedBcd;
                    tmpWmd = passedWmd;
                }
                // Initialise and log rotation come before any VM call; a null vssLogFile is passed
                // as an empty string.
                VssApi.Initialise();
                Log(methodName, "Initialising VSS Log: " + (vssLogFile ?? ""));
                VssApi.RotateLogFile(vssLogFile ?? "");
                var ret = VssApi.AddVirtualMachine(guid);
                // Each non-zero return code aborts the sequence; the code is appended after "|^|"
                // so the value survives inside the message, e.g. a return of 5 gives
                // "ALTERR_VSSRESTORE_100|^|5".
                if (ret != 0)
                    throw new Exception("ALTERR_VSSRESTORE_100|^|" + ret);
                ret = VssApi.SetMetadata(tmpWmd, xmlData);
                if (ret != 0)
                    throw new Exception("ALTERR_VSSRESTORE_101|^|" + ret);
                // The restore always requests a full backup type, whichever document was used.
                ret = VssApi.RestoreVm(VssApi.VssBackupType.VSS_BT_FULL);
                if (ret != 0)
                    throw new Exception("ALTERR_VSSRESTORE_102|^|" + ret);
                Log(methodName, "Exiting method");
            }
            catch (Exception e)
            {
                error = new Exception("ALTERR_VSSRESTORE_001", e);
            }
        }

        /// <summary>
        /// Changes the caller's allFiles list by appending the snapshot configuration paths found,
        /// so the caller sees them after the call returns.
        /// </summary>
        public void HandleLink(List<string> allFiles, int retryTimes, out Exception error)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            error = null;

            try
            {
                Log(methodName, "Entered: " + methodName);
                //get a list of all changed files
                var snapshotIds = new List<string>();
                // Only files recognised by SourceFileTypes.IsConfigFile are linked; all other
                // entries stay in the list and may still have permissions set later.
                foreach (var file in allFiles)
                {
                    //if it is a scv/cvn
                    if (SourceFileTypes.IsConfigFile(file))
                    {
                        Exception exp;
                        // A name ending in the VM guid plus ".XML", compared ignoring case, is the
                        // VM configuration itself; any other config file is treated as a snapshot.
                        if (file.EndsWith(guid + ".XML", StringComparison.OrdinalIgnoreCase))
                            CreateLink(false, "", snapshotIds, retryTimes, out exp);
                        else
                        {
                            var snapId = Paths.GetFileName(file);
                            // The text after the last dot is dropped, e.g. "ABC.xml" gives "ABC".
                            // A name with no dot makes LastIndexOf return -1, Substring throws,
                            // and the outer catch reports ALTERR_VSSRESTORE_002.
                            snapId = snapId.Substring(0, snapId.LastIndexOf('.'));
                            CreateLink(true, snapId, snapshotIds, retryTimes, out exp);
                        }

                        // The first link failure stops the loop, so config files after it are not
                        // linked and no permissions are set.
                        if (exp != null)
                        {
                            error = new Exception("ALTERR_VSSRESTORE_103", exp);
                            return;
                        }
                    }
                }

                foreach (var snapId in snapshotIds)
                {
                    Log(methodName, "Adding file to permissions list: " + snapId);
                    // Adds entries only when they are not already present, which avoids setting
                    // permissions twice on the same path.
                    if (!allFiles.Contains(snapId))
                        allFiles.Add(snapId);
                    else
                        Log(methodName, "File already added");
                }
                // Permissions are changed only when the version check fails; on newer systems the
                // linked files keep the access rules they already have.
                if (OsEnvironmentHelper.IsWindows2012R2OrAbove(Lannoto.Common.Utils.AltEnvironment.EnvironmentInfo.Version))
                {
                    Log(methodName, "We are dealing with Server 2012 R2.  No Need to Set Permissions.");
                }
                else
                {
                    Log(methodName, "We are dealing with Server 2008 R2 or Server 2012.  We need to set permissions.");

                    Log(methodName, "Create Link Success, Setting Permissions");
                    SetPermissions(allFiles, out var exp);
                    if (exp != null)
                    {
                        error = new Exception("ALTERR_VSSRESTORE_104", exp);
                        return;
                    }
                    Log(methodName, "Returning Success");
                }
                Log(methodName, "Exiting method");
            }
            catch (Exception ex)
            {
                error = new Exception("ALTERR_VSSRESTORE_002", ex);
            }
        }

        /// <summary>
        /// Any exception ends the whole loop, so files already handled keep their new rules while
        /// later ones are left unchanged; the failure is returned as ALTERR_VSSRESTORE_003.
        /// </summary>
        private void SetPermissions(IEnumerable<string> fileList, out Exception error)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            error = null;

            try
            {
                Log(methodName, "Entered: " + methodName);
                foreach (var file in fileList)
                {
                    // Paths that FileOp.Exists rejects are skipped without any error, which covers
                    // entries from allFiles that were never created.
                    if (FileOp.Exists(file))
                    {
                        Log(methodName, "Setting permissions on : " + file);
                        if (!file.Equals(""))
                        {
                            FileSecurity fSecurity = File.GetAccessControl(file);

                            // Fallback domain part, used as it is when translating the security
                            // identifier below fails.
                            string userName = "NT VIRTUAL MACHINE";

                            try
                            {
                                var resolvedUser = new SecurityIdentifier("S-1-5-83-0").Translate(typeof(NTAccount)).ToString();
                                // Keeps only the text before the first backslash of the translated
                                // account, e.g. "DOMAIN\\Account" gives "DOMAIN"; the VM's own
                                // account is then built from it and the guid.
                                userName = resolvedUser.Substring(0, resolvedUser.IndexOf("\\", StringComparison.Ordinal));

                                Log(methodName, "Resolved S-1-83-0 to: " + resolvedUser);
                                Log(methodName, "Final User Name: " + userName);
                            }
                            catch (Exception exp)
                            {
                                Log(methodName, "Unable to resolve S-1-83-0 ERROR: " + exp.Message);
                            }


                            // Grants full control to the account userName\guid, adding it to the
                            // rules read from the file.
                            fSecurity.AddAccessRule(new FileSystemAccessRule(userName + "\\" + guid,
                                FileSystemRights.FullControl, AccessControlType.Allow));
                            // Turns off inheritance but copies the inherited rules as explicit
                            // ones, so existing access is kept when the descriptor is written
                            // back.
                            fSecurity.SetAccessRuleProtection(true, true);
                            File.SetAccessControl(file, fSecurity);
                        }
                    }
                }
                Log(methodName, "Exiting method");
            }
            catch (Exception e)
            {
                error = new Exception("ALTERR_VSSRESTORE_003", e);
            }
        }

        /// <summary>
        /// Builds paths under CommonApplicationData\Microsoft\Windows\Hyper-V; when that path
        /// equals the one under restorePath, nothing is linked because the files already sit in the
        /// common folder.
        /// </summary>
        private void CreateLink(bool snapshot, string snapshotId, List<string> filesToAdd, int retryTimes, out Exception error)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            error = null;
            try
            {
                Log(methodName, "Entered: " + methodName);
                var restoreMachinesFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // Ensures exactly one separator before the relative Hyper-V part; restorePath gets
                // no such check and is joined with a backslash as it is.
                if (!restoreMachinesFolderPath.EndsWith("\\")) restoreMachinesFolderPath += "\\";
                if (!snapshot)
                {
                    if (restoreMachinesFolderPath + "Microsoft\\Windows\\Hyper-V\\" + "Virtual Machines" + "\\" + guid + ".xml" != restorePath + "\\" +
                        "Virtual Machines" + "\\" + guid + ".xml")
                    {
                        Log(methodName, "Creating link between: " + restoreMachinesFolderPath + "Microsoft\\Windows\\Hyper-V\\" + "Virtual Machines" + "\\" +
                            guid + ".xml" + " and " + restorePath + "\\" + "Virtual Machines" + "\\" + guid + ".xml");
                        VssApi.CreateSymbolicLink(restoreMachinesFolderPath + "Microsoft\\Windows\\Hyper-V\\" + "Virtual Machines" + "\\" + guid + ".xml", restorePath + "\\" + "Virtual Machines" + "\\" + guid + ".xml");
                        // The wait grows with retries: retryTimes 0 waits 2 s, and 2 waits 2000 +
                        // 20000 = 22 s before the common-folder path is deleted again.
                        Thread.Sleep(2000 + 10000 * retryTimes);
                        FileOp.SafeDelete(restoreMachinesFolderPath + "Microsoft\\Windows\\Hyper-V\\" + "Virtual Machines" + "\\" + guid + ".xml", true);
                    }
                }
                else
                {
                    if (restoreMachinesFolderPath + "Microsoft\\Windows\\Hyper-V\\" + "Snapshots" + "\\" + snapshotId + ".xml" != restorePath + "\\" + "Snapshots" +
                        "\\" + snapshotId + ".xml")
                    {
                        Log(methodName, "Creating link between: " + restoreMachinesFolderPath + "Microsoft\\Windows\\Hyper-V\\" + "Snapshots" + "\\" + snapshotId +
                            ".xml" + " and " + restorePath + "\\" + "Snapshots" + "\\" + snapshotId + ".xml");
                        VssApi.CreateSymbolicLink(restoreMachinesFolderPath + "Microsoft\\Windows\\Hyper-V\\" + "Snapshots" + "\\" + snapshotId + ".xml",
                            restorePath + "\\" + "Snapshots" + "\\" + snapshotId + ".xml");
                    }
                    // Whether or not a link was created, the common-folder snapshot path is added
                    // to filesToAdd so HandleLink includes it in the permission pass.
                    var tempFile = restoreMachinesFolderPath + "Microsoft\\Windows\\Hyper-V\\" + "Snapshots" + "\\" + snapshotId + ".xml";
                    Log(methodName, "Adding file to list: " + tempFile);
                    filesToAdd.Add(tempFile);
                }
                Log(methodName, "Exiting method");
            }
            catch (Exception e)
            {
                Log(methodName, "Exception in create link", e);
                error = new Exception("ALTERR_VSSRESTORE_004", e);
            }
        }

        /// <summary>
        /// Must follow RestoreVm; a non-zero return is carried as ALTERR_VSSRESTORE_1286 with the
        /// code, wrapped in ALTERR_VSSRESTORE_005.
        /// </summary>
        public void EndRestore(out Exception error)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            error = null;

            try
            {
                Log(methodName, "Entered: " + methodName);
                var ret = VssApi.EndRestoreVm();
                if (ret != 0)
                    throw new Exception("ALTERR_VSSRESTORE_1286|^|" + ret);
                Log(methodName, "Exiting method");
            }
            catch (Exception e)
            {
                error = new Exception("ALTERR_VSSRESTORE_005", e);
            }
        }

        public void Terminate()
        {
            // Locks on this instance, so two Terminate calls on one provider cannot both release
            // the mutex.
            lock (this)
            {
                if (mutexActive)
                {
                    HelperMethods.VssMutex.ReleaseMutex();
                    mutexActive = false;
                }
            }
        }

        /// <summary>
        /// Returns true for a cluster path, with freeSpace set to the volume's free bytes or to -1
        /// when the volume is not found or the lookup fails. Returns false with freeSpace 0 for an
        /// ordinary path. A mount-point path throws ALTERR_VSSRESTORE_422 instead of returning.
        /// </summary>
        public bool GetClusterOrMountPointFreeSpace(string path, out long freeSpace)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            freeSpace = 0;
            //reuse existing path for cluster/mount logic
            if (VssApi.IsPathOnCluster(path))
            {
                Log(methodName, "RESTORE PATH IS ON CLUSTER - checking free space for: " + path);
                try
                {
                    //resolve root/vol for path and use in mgmtobj
                    var clusterRoot = VssApi.GetClusterRoot(path);
                    Log(methodName, "Resolved root to: " + clusterRoot);
                    // The root is resolved a second time, into a volume identifier that is
                    // compared with Win32_Volume DeviceID values.
                    clusterRoot = VssApi.GetClusterVolume(clusterRoot);
                    Log(methodName, "Resolved volume to: " + clusterRoot);

                    var query = new ManagementObjectSearcher("root\\cimv2",
                        $"select * from Win32_Volume");

                    var found = false;

                    foreach (var volume in query.Get())
                    {
                        var id = volume["DeviceID"];
                        Log(methodName, "Comparing " + id);

                        // Exact, case-sensitive string match; the first matching volume ends the
                        // search.
                        if (id.ToString() == clusterRoot)
                        {
                            var free = volume["FreeSpace"];
                            freeSpace = long.Parse(free.ToString());
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        Log(methodName, "Cannot find volume");
                        freeSpace = -1;
                    }

                    Log(methodName, "Calculated free space as: " + freeSpace);
                }
                catch (Exception e)
                {
                    Log(methodName, "Error while calculating free space on: " + path, e);
                    freeSpace = -1;
                }
                return true;
            }

            // Checked only after the cluster test, so a path that passes both tests is handled as
            // a cluster path.
            if (VssApi.IsPathOnMountPoint(path))
            {
                throw new Exception("ALTERR_VSSRESTORE_422|^|" + path);
            }
            return false;
        }
    }
}
