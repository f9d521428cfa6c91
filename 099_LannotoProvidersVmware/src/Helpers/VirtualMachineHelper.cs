/*
 * Reads and changes virtual machines through a logged-in SessionManager, reading single properties
 * with DataAccessHelper and wrapping failures of the vSphere calls in an Exception whose message
 * is an ALTERR_VMWAREVMHELPER code, with "|^|" and a detail where one is at hand. The VSS check
 * has two steps: CheckVssSupportPreSnapshot inspects the running machine, and after a quiesced
 * snapshot CheckVssSupportByCheckingManifestPostSnapshot finds the snapshot by name, locates its
 * manifest, downloads it and hands backup.xml to VssSucceeded. For restore, GetVmdksData records
 * each disk by device key, CloneVirtualMachine rewrites a config with those records, and
 * BuildConfigSpec copies the rewritten config, name, files and uuids included, into the spec of
 * the new machine.
 */
namespace Lannoto.Providers.Vmware.Helpers
{
    #region Using Directives
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Xml;
    using Lannoto.Contracts.Data.Vmware;
    using Lannoto.Contracts.Interfaces.Logging;
    using Vim25Api;
    using static Lannoto.Contracts.Data.HostManagement.Vss;
    using static Lannoto.Contracts.Data.Vmware.GuestHelper;
    #endregion Using Directives

    /// <summary>
    /// Reads and changes one virtual machine through a SessionManager: finds it, reads its config
    /// and snapshots, checks whether a quiesced (VSS) backup can work and what the guest's VSS
    /// writers reported, and turns a backed-up config into the spec of a new machine.
    /// </summary>
    public static class VirtualMachineHelper
    {
        /// <summary>
        /// The type whose name Log passes to GetTypeMethodLabel for every trace label.
        /// </summary>
        private static readonly Type Type = typeof(VirtualMachineHelper);

        /// <summary>
        /// Backup snapshots of every agent share this prefix; the rest of the name tells the agents
        /// apart.
        /// </summary>
        private const string BackupSnapshotPrefix = "VELLAREL_TEMP_SNAPSHOT_DO_NOT_DELETE_";

        /// <summary>
        /// Lowercase and without braces, the form that VssSucceeded brings each writerId to before
        /// comparing; the first marks the Exchange writer, the second the SQL Server writer.
        /// </summary>
        private const string ExchangeWriterId = "76fe1ac4-15f7-4bcd-987e-8e1acb462fb7";
        private const string SqlWriterId = "a65faa63-5ea8-4ebc-9dbd-a0c4db26912a";

        #region Finding machines and reading configs

        /// <summary>
        /// The machine whose BIOS uuid is uuid, through the search index; null when there is none.
        /// </summary>
        public static ManagedObjectReference GetVirtualMachineManagedObjectReferenceByUuid(SessionManager session, string uuid, ILogProvider logProvider = null)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));
            if (string.IsNullOrEmpty(uuid))
                throw new ArgumentNullException(nameof(uuid));

            try
            {
                Log(logProvider, $"Finding virtual machine {uuid}", MethodBase.GetCurrentMethod().Name);
                // With no datacenter given, FindByUuid searches the whole inventory; vmSearch true
                // and instanceUuid false make uuid the BIOS uuid of a virtual machine.
                var mor = session.VimService.FindByUuid(session.ServiceContent.searchIndex, null, uuid, true, false);
                // Any other kind of object found is treated as no match.
                return mor != null && mor.type == "VirtualMachine" ? mor : null;
            }
            catch (Exception ex)
            {
                // Only a failed search ends here; a machine that is not found returns null and is
                // not an error in this method.
                Log(logProvider, $"Could not search for virtual machine {uuid}", MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWAREVMHELPER_001|^|" + uuid, ex);
            }
        }

        /// <summary>
        /// Every virtual machine in the inventory (templates included), read 100 at a time.
        /// </summary>
        public static List<ManagedObjectReference> GetManagedObjectReferencesOfVirtualMachines(SessionManager session, ILogProvider logProvider = null)
        {
            var vms = new List<ManagedObjectReference>();
            ManagedObjectReference view = null;
            try
            {
                Log(logProvider, "Getting virtual machine MORs", MethodBase.GetCurrentMethod().Name);

                // A recursive container view over the root folder lists every VirtualMachine below
                // it at any depth. The view must be destroyed afterwards, which the finally block
                // does.
                view = session.VimService.CreateContainerView(new CreateContainerViewRequest(
                    _this: session.ServiceContent.viewManager,
                    container: session.ServiceContent.rootFolder,
                    type: new[] { "VirtualMachine" },
                    recursive: true)).returnval;

                // skip = true leaves the view itself out of the results, and the traversal follows
                // its "view" property to the machines. Only "name" is requested, as the result
                // keeps just each object's reference.
                var filter = new PropertyFilterSpec
                {
                    objectSet = new[]
                    {
                        new ObjectSpec
                        {
                            obj = view,
                            skip = true,
                            selectSet = new SelectionSpec[]
                            {
                                new TraversalSpec { name = "traverseEntities", path = "view", skip = false, type = "ContainerView" }
                            }
                        }
                    },
                    propSet = new[] { new PropertySpec { type = "VirtualMachine", pathSet = new[] { "name" } } }
                };

                // maxObjects caps each page at 100; with 250 machines the first call and two
                // continuations return 100, 100 and 50.
                var results = session.VimService.RetrievePropertiesEx(new RetrievePropertiesExRequest(
                    _this: session.ServiceContent.propertyCollector,
                    specSet: new[] { filter },
                    options: new RetrieveOptions { maxObjects = 100, maxObjectsSpecified = true })).returnval;

                while (results != null)
                {
                    if (results.objects != null)
                        vms.AddRange(results.objects.Select(o => o.obj));

                    // An empty or null token marks the last page.
                    if (string.IsNullOrEmpty(results.token))
                        break;

                    results = session.VimService.ContinueRetrievePropertiesEx(session.ServiceContent.propertyCollector, results.token);
                }
            }
            catch (Exception ex)
            {
                Log(logProvider, "An exception has occured while getting virtual machine MORs", MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWAREVMHELPER_002", ex);
            }
            finally
            {
                // The view is destroyed on success and failure alike; a failure to destroy it is
                // swallowed so it cannot replace the result or the exception already thrown.
                if (view != null)
                {
                    try { session.VimService.DestroyView(view); } catch (Exception) { }
                }
            }
            return vms;
        }

        public static VirtualMachineConfigInfo GetVirtualMachineConfigInfo(SessionManager session, ManagedObjectReference vm, ILogProvider logProvider = null)
        {
            // The property value is cast directly, with no checks on session or vm here; a null
            // value stays null.
            return (VirtualMachineConfigInfo)DataAccessHelper.GetProperty(session, vm, "VirtualMachine", "config", logProvider);
        }

        /// <summary>
        /// The machine's config as the snapshot holds it.
        /// </summary>
        public static VirtualMachineConfigInfo GetSnapshotConfig(SessionManager session, ManagedObjectReference snapshot, ILogProvider logProvider = null)
        {
            if (snapshot == null)
                throw new ArgumentNullException(nameof(snapshot));

            return (VirtualMachineConfigInfo)DataAccessHelper.GetProperty(session, snapshot, "VirtualMachineSnapshot", "config", logProvider);
        }

        public static VirtualMachineConfigInfo GetVirtualMachineSnapshotConfigInfo(SessionManager session, ManagedObjectReference snapshot)
        {
            // Same as GetSnapshotConfig, without a log provider.
            return GetSnapshotConfig(session, snapshot);
        }

        /// <summary>
        /// Reads a config written by the backup (binary serialization of VirtualMachineConfigInfo),
        /// from the start of the stream.
        /// </summary>
        public static VirtualMachineConfigInfo DeserializeVirtualMachineConfig(Stream stream, ILogProvider logProvider = null)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            try
            {
                // The stream must be seekable; setting Position on one that is not throws, and
                // that failure is wrapped as ALTERR_VMWAREVMHELPER_003 like a payload that cannot
                // be read.
                stream.Position = 0;
                return (VirtualMachineConfigInfo)new BinaryFormatter().Deserialize(stream);
            }
            catch (Exception ex)
            {
                Log(logProvider, "Could not read the virtual machine config", MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWAREVMHELPER_003", ex);
            }
        }

        #endregion

        #region Snapshots

        /// <summary>
        /// Removes every snapshot named snapshotName in the tree (children of a removed snapshot
        /// are kept) and waits for each removal.
        /// </summary>
        public static void DeleteSnapshot(SessionManager session, string snapshotName, VirtualMachineSnapshotTree[] snapshots, ILogProvider logProvider = null)
        {
            // A leaf's null child list ends the recursion, and a null root list means there is
            // nothing to remove.
            if (snapshots == null)
                return;

            foreach (var snapshot in snapshots)
            {
                // Children are visited first; removing a parent does not remove them.
                DeleteSnapshot(session, snapshotName, snapshot.childSnapshotList, logProvider);

                // Matching is exact and case-sensitive, and every snapshot with that name is
                // removed, not just the first.
                if (snapshot.name == snapshotName)
                {
                    Log(logProvider, $"Removing snapshot {snapshot.name}", MethodBase.GetCurrentMethod().Name);
                    try
                    {
                        // removeChildren false removes only this snapshot and consolidate true
                        // asks the host to consolidate its disks. Waiting for each task before
                        // going on means removals never overlap.
                        session.WaitForTask(session.VimService.RemoveSnapshot_Task(snapshot.snapshot, false, true), logProvider);
                    }
                    catch (Exception ex)
                    {
                        Log(logProvider, $"Could not remove snapshot {snapshot.name}", MethodBase.GetCurrentMethod().Name, ex);
                        // The first failed removal stops the walk; matching snapshots not yet
                        // reached are left in place.
                        throw new Exception("ALTERR_VMWAREVMHELPER_004|^|" + snapshot.name, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Throws when the tree holds a backup snapshot of another agent (the common prefix with
        /// another name than snapshotName): that agent is backing the machine up now.
        /// </summary>
        public static void VerifyNoOtherAgentsHaveSnapshots(SessionManager session, string snapshotName, VirtualMachineSnapshotTree[] snapshots, ILogProvider logProvider = null)
        {
            if (snapshots == null)
                return;

            foreach (var snapshot in snapshots)
            {
                // A name equal to snapshotName is this agent's own and is allowed, and names
                // without the prefix are ordinary snapshots and ignored. Example: with own name
                // prefix+"NODE1", a snapshot named prefix+"NODE2" throws ALTERR_VMWAREVMHELPER_005
                // carrying that name.
                if (snapshot.name != null && snapshot.name != snapshotName && snapshot.name.StartsWith(BackupSnapshotPrefix, StringComparison.Ordinal))
                {
                    Log(logProvider, $"Backup snapshot {snapshot.name} of another agent found", MethodBase.GetCurrentMethod().Name);
                    throw new Exception("ALTERR_VMWAREVMHELPER_005|^|" + snapshot.name);
                }

                // A parent is checked before its children, so within one branch the match nearest
                // the root is the one reported.
                VerifyNoOtherAgentsHaveSnapshots(session, snapshotName, snapshot.childSnapshotList, logProvider);
            }
        }

        /// <summary>
        /// Depth first, parent before its children, returning the first exact name match or null.
        /// </summary>
        private static VirtualMachineSnapshotTree FindSnapshot(string snapshotName, VirtualMachineSnapshotTree[] snapshots)
        {
            if (snapshots == null)
                return null;

            foreach (var snapshot in snapshots)
            {
                if (snapshot.name == snapshotName)
                    return snapshot;

                var child = FindSnapshot(snapshotName, snapshot.childSnapshotList);
                if (child != null)
                    return child;
            }
            return null;
        }

        #endregion

        #region VSS

        /// <summary>
        /// Whether a quiesced snapshot can give a VSS backup: the machine is powered on, runs
        /// Windows with VMware Tools running, allows quiesced snapshots and has no independent
        /// disks (which snapshots leave out). reason tells the first thing that fails.
        /// </summary>
        public static bool CheckVssSupportPreSnapshot(ILogProvider logProvider, SessionManager session, ManagedObjectReference vm, out NotSupportedReason reason)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            // The default NotAvailable is also what reason holds when the method returns true.
            reason = NotSupportedReason.NotAvailable;

            // The checks run in this order and stop at the first failure, so a powered-off machine
            // reports VmNotTurnedOn even if it also has independent disks. A null runtime counts
            // as not powered on.
            var runtime = (VirtualMachineRuntimeInfo)DataAccessHelper.GetProperty(session, vm, "VirtualMachine", "runtime", logProvider);
            if (runtime == null || runtime.powerState != VirtualMachinePowerState.poweredOn)
            {
                reason = NotSupportedReason.VmNotTurnedOn;
                Log(logProvider, "Virtual machine is not powered on", methodName);
                return false;
            }

            var guest = (GuestInfo)DataAccessHelper.GetProperty(session, vm, "VirtualMachine", "guest", logProvider);
            // A null guest is reported as ToolsNotInstalled.
            if (guest == null || guest.toolsStatus == VirtualMachineToolsStatus.toolsNotInstalled)
            {
                reason = NotSupportedReason.ToolsNotInstalled;
                Log(logProvider, "VMware Tools are not installed", methodName);
                return false;
            }
            // Tools that are installed but not reported as guestToolsRunning end the check here.
            if (guest.toolsRunningStatus != "guestToolsRunning")
            {
                reason = NotSupportedReason.ToolsNotRunning;
                Log(logProvider, "VMware Tools are not running", methodName);
                return false;
            }

            var config = GetVirtualMachineConfigInfo(session, vm, logProvider);
            var guestFamily = guest.guestFamily ?? string.Empty;
            var guestId = config?.guestId ?? string.Empty;
            // Either the guest family or the configured guest id is enough; for example, a guestId
            // starting with "win" passes even when guestFamily is empty.
            if (!guestFamily.Equals("windowsGuest", StringComparison.OrdinalIgnoreCase) && !guestId.StartsWith("win", StringComparison.OrdinalIgnoreCase))
            {
                reason = NotSupportedReason.NotWindows;
                Log(logProvider, "Guest is not Windows", methodName);
                return false;
            }

            var capability = (VirtualMachineCapability)DataAccessHelper.GetProperty(session, vm, "VirtualMachine", "capability", logProvider);
            // A missing capability, or one that does not state quiescedSnapshotsSupported, does
            // not fail the check; only an explicit false does.
            if (capability != null && capability.quiescedSnapshotsSupportedSpecified && !capability.quiescedSnapshotsSupported)
            {
                reason = NotSupportedReason.QuiesedSnapshotsNotSupported;
                Log(logProvider, "Quiesced snapshots are not supported", methodName);
                return false;
            }

            // Backings without a diskMode give null and never count as independent. Example: one
            // disk in persistent mode and one in independent_nonpersistent give
            // HasIndependentNonPersistentDisks; adding one in independent_persistent gives
            // HasIndependentDisks.
            var diskModes = (config?.hardware?.device ?? new VirtualDevice[0]).OfType<VirtualDisk>().Select(d => DiskMode(d.backing)).ToList();
            bool persistent = diskModes.Contains("independent_persistent");
            bool nonPersistent = diskModes.Contains("independent_nonpersistent");
            if (persistent || nonPersistent)
            {
                reason = persistent && nonPersistent ? NotSupportedReason.HasIndependentDisks
                    : persistent ? NotSupportedReason.HasIndependentPersistentDisks
                    : NotSupportedReason.HasIndependentNonPersistentDisks;
                Log(logProvider, "Virtual machine has independent disks", methodName);
                return false;
            }

            // Only green passes, and yellow, red or gray fail; a value that is not a
            // ManagedEntityStatus is not checked and passes.
            var overallStatus = DataAccessHelper.GetProperty(session, vm, "VirtualMachine", "overallStatus", logProvider);
            if (overallStatus is ManagedEntityStatus status && status != ManagedEntityStatus.green)
            {
                reason = NotSupportedReason.VmNotInGreenStatus;
                Log(logProvider, "Virtual machine status is " + status, methodName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// After a quiesced snapshot: downloads the VSS manifest (vss-manifest*.zip) that VMware
        /// Tools left beside the snapshot, keeps its XML documents and reads the backup components
        /// document (backup.xml) for what the writers reported.
        /// </summary>
        public static bool CheckVssSupportByCheckingManifestPostSnapshot(string tempFolderPath, ILogProvider logProvider, SessionManager session, ManagedObjectReference vm, string snapshotName,
            out NotSupportedReason reason, out IEnumerable<string> vssDocuments, out WritersPresent writersPresent,
            out List<KeyValuePair<string, bool>> writerResults, out List<KeyValuePair<string, string>> writerNames)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            // All outputs are set first, so every return path, early failures included, leaves
            // them defined and empty.
            reason = NotSupportedReason.NotAvailable;
            vssDocuments = Enumerable.Empty<string>();
            writersPresent = WritersPresent.None;
            writerResults = new List<KeyValuePair<string, bool>>();
            writerNames = new List<KeyValuePair<string, string>>();

            var layout = (VirtualMachineFileLayoutEx)DataAccessHelper.GetProperty(session, vm, "VirtualMachine", "layoutEx", logProvider);
            var snapshotInfo = (VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(session, vm, "VirtualMachine", "snapshot", logProvider);
            // The snapshot is looked up by name in the machine's current tree. If it is not found,
            // snapshot is null and FindManifestFile falls back to the newest manifest of the
            // machine.
            var snapshot = FindSnapshot(snapshotName, snapshotInfo?.rootSnapshotList);

            var manifest = FindManifestFile(layout, snapshot);
            if (manifest == null)
            {
                reason = NotSupportedReason.VssManifestNotSupported;
                Log(logProvider, "No VSS manifest was found for the snapshot", methodName);
                return false;
            }

            // A new Guid in the name keeps checks that share the same folder from overwriting one
            // another's download.
            var zipPath = Path.Combine(tempFolderPath, "vss-manifest_" + Guid.NewGuid() + ".zip");
            try
            {
                // Any download failure, including a path that is not in "[datastore] path" form,
                // is reported as BackupManifestCouldNotBeDownloaded and is not thrown.
                DownloadDatastoreFile(session, vm, manifest, zipPath, logProvider);
            }
            catch (Exception ex)
            {
                reason = NotSupportedReason.BackupManifestCouldNotBeDownloaded;
                Log(logProvider, "The VSS manifest could not be downloaded", methodName, ex);
                return false;
            }

            try
            {
                var documents = new List<string>();
                string backupXmlPath = null;
                // The archive is read from the local file just downloaded.
                using (var zip = Ionic.Zip.ZipFile.Read(zipPath))
                {
                    // Directories and entries that are not XML are skipped; every XML entry,
                    // backup.xml included, goes into vssDocuments.
                    foreach (var entry in zip.Entries.Where(e => !e.IsDirectory && e.FileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
                    {
                        using (var reader = new StreamReader(entry.OpenReader()))
                        {
                            var text = reader.ReadToEnd();
                            documents.Add(text);
                            // The name is compared without its folder, so a backup.xml anywhere in
                            // the archive counts. It is written to a file of its own because
                            // VssSucceeded reads from a path; if the archive holds several, the
                            // last one read is used.
                            if (Path.GetFileName(entry.FileName).Equals("backup.xml", StringComparison.OrdinalIgnoreCase))
                            {
                                backupXmlPath = Path.Combine(tempFolderPath, "BCD_" + Guid.NewGuid() + ".xml");
                                File.WriteAllText(backupXmlPath, text);
                            }
                        }
                    }
                }
                // vssDocuments is set before backup.xml is parsed, so the caller gets the
                // documents even when parsing fails.
                vssDocuments = documents;

                if (backupXmlPath == null)
                {
                    reason = NotSupportedReason.ManifestDoesNotContainBackupXmlFile;
                    Log(logProvider, "The VSS manifest holds no backup.xml", methodName);
                    return false;
                }

                // From here on, the result and the writer outputs are those of VssSucceeded;
                // reason stays NotAvailable even when it returns false.
                return VssSucceeded(backupXmlPath, logProvider, out writersPresent, out writerResults, out writerNames);
            }
            catch (Exception ex)
            {
                // Errors in opening the archive, writing the copy or parsing backup.xml all end
                // here as XmlParsingFailed.
                reason = NotSupportedReason.XmlParsingFailed;
                Log(logProvider, "The VSS manifest could not be read", methodName, ex);
                return false;
            }
        }

        /// <summary>
        /// Reads a VSS backup components document: per writer (by writer id) whether every one of
        /// its components was backed up, the writer's name as far as it is known, and which of the
        /// application writers (Exchange, SQL Server) took part. True when every writer succeeded.
        /// </summary>
        public static bool VssSucceeded(string path, ILogProvider logProvider, out WritersPresent writersPresent,
            out List<KeyValuePair<string, bool>> writerResults, out List<KeyValuePair<string, string>> writerNames)
        {
            writerResults = new List<KeyValuePair<string, bool>>();
            writerNames = new List<KeyValuePair<string, string>>();

            var document = new XmlDocument();
            // A file that is not well-formed XML throws here; this method does not catch it.
            document.Load(path);

            bool exchange = false, sql = false;
            foreach (XmlElement writer in document.GetElementsByTagName("WRITER_COMPONENTS"))
            {
                // Example: a writerId of "{A65FAA63-5EA8-4EBC-9DBD-A0C4DB26912A}" becomes
                // lowercase without braces and matches SqlWriterId. A missing attribute gives an
                // empty id.
                var writerId = (writer.GetAttribute("writerId") ?? string.Empty).Trim('{', '}').ToLowerInvariant();
                bool succeeded = true;
                // GetElementsByTagName searches all descendants, so components nested at any depth
                // under the writer count.
                foreach (XmlElement component in writer.GetElementsByTagName("COMPONENT"))
                {
                    var backupSucceeded = component.GetAttribute("backupSucceeded");
                    // A missing or empty backupSucceeded counts as success. Any value other than
                    // "yes", in any case, fails the whole writer, and a writer with no components
                    // succeeds.
                    if (!string.IsNullOrEmpty(backupSucceeded) && !backupSucceeded.Equals("yes", StringComparison.OrdinalIgnoreCase))
                        succeeded = false;
                }

                string name;
                if (writerId == ExchangeWriterId)
                {
                    exchange = true;
                    name = "Microsoft Exchange Writer";
                }
                else if (writerId == SqlWriterId)
                {
                    sql = true;
                    name = "SqlServerWriter";
                }
                else
                {
                    // Writers other than the two known ones are named by their id.
                    name = writerId;
                }

                // Results are kept per WRITER_COMPONENTS element, so a writer listed twice appears
                // twice.
                writerResults.Add(new KeyValuePair<string, bool>(writerId, succeeded));
                writerNames.Add(new KeyValuePair<string, string>(writerId, name));
            }

            // Example: Exchange together with another writer gives Exchange; SQL alone gives Sql;
            // writers that are neither give Standard.
            writersPresent = writerResults.Count == 0 ? WritersPresent.None
                : exchange && sql ? WritersPresent.ExchangeSql
                : exchange ? WritersPresent.Exchange
                : sql ? WritersPresent.Sql
                : WritersPresent.Standard;

            Log(logProvider, $"{writerResults.Count} writers, {writerResults.Count(r => !r.Value)} failed", MethodBase.GetCurrentMethod().Name);
            // All over an empty list is true, so a document without WRITER_COMPONENTS counts as
            // success, with WritersPresent.None.
            return writerResults.All(r => r.Value);
        }

        private static string DiskMode(VirtualDeviceBackingInfo backing)
        {
            switch (backing)
            {
                // Only these three backings are read for diskMode; any other backing gives null.
                case VirtualDiskFlatVer2BackingInfo flat: return flat.diskMode;
                case VirtualDiskSeSparseBackingInfo seSparse: return seSparse.diskMode;
                case VirtualDiskRawDiskMappingVer1BackingInfo rdm: return rdm.diskMode;
                default: return null;
            }
        }

        /// <summary>
        /// The manifest of the snapshot: a vss-manifest*.zip among the files of the snapshot's
        /// layout, else the newest one among all the machine's files.
        /// </summary>
        private static string FindManifestFile(VirtualMachineFileLayoutEx layout, VirtualMachineSnapshotTree snapshot)
        {
            if (layout?.file == null)
                return null;

            // The '/' of datastore paths becomes the local separator so Path.GetFileName finds the
            // file name. The name must start with "vss-manifest" and end with ".zip", in any case.
            bool IsManifest(VirtualMachineFileLayoutExFileInfo f) =>
                f.name != null && Path.GetFileName(f.name.Replace('/', Path.DirectorySeparatorChar)).StartsWith("vss-manifest", StringComparison.OrdinalIgnoreCase)
                && f.name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

            // The snapshot's layout entry is matched by the value of its managed object reference.
            var snapshotLayout = snapshot == null ? null : layout.snapshot?.FirstOrDefault(s => s.key?.Value == snapshot.snapshot?.Value);
            if (snapshotLayout != null)
            {
                var keys = new HashSet<int> { snapshotLayout.dataKey };
                // Picks the manifest whose key is the snapshot's dataKey or, failing that, the one
                // with the lowest key above it. Example: dataKey 12 and manifests with keys 9, 15
                // and 20 give 15.
                var own = layout.file.Where(f => keys.Contains(f.key) || IsManifest(f) && f.key > snapshotLayout.dataKey).Where(IsManifest).OrderBy(f => f.key).FirstOrDefault();
                if (own != null)
                    return own.name;
            }

            // Without a snapshot match, the manifest with the highest key is taken, which is 20 in
            // the example above. No manifest at all gives null.
            return layout.file.Where(IsManifest).OrderByDescending(f => f.key).FirstOrDefault()?.name;
        }

        /// <summary>
        /// Downloads "[datastore] folder/file" through the host's /folder service, with the session
        /// cookie of the vSphere channel.
        /// </summary>
        private static void DownloadDatastoreFile(SessionManager session, ManagedObjectReference vm, string datastorePath, string localPath, ILogProvider logProvider)
        {
            // Example: "[ds1] vm1/vss-manifest.zip" gives datastore "ds1" and relative path
            // "vm1/vss-manifest.zip".
            int open = datastorePath.IndexOf('['), close = datastorePath.IndexOf(']');
            if (open < 0 || close < open)
                throw new ArgumentException("Not a datastore path: " + datastorePath, nameof(datastorePath));

            var datastore = datastorePath.Substring(open + 1, close - open - 1);
            var relative = datastorePath.Substring(close + 1).Trim();
            var datacenter = GetDatacenterName(session, vm, logProvider);

            var url = string.Format(CultureInfo.InvariantCulture, "https://{0}:{1}/folder/{2}?dcPath={3}&dsName={4}",
                session.VddkHost, session.VimPort,
                string.Join("/", relative.Split('/').Select(Uri.EscapeDataString)),
                Uri.EscapeDataString(datacenter), Uri.EscapeDataString(datastore));

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            // Reuses the cookies of the vSphere service channel, so the download runs under the
            // logged-in session; without a cookie container the request is sent without them.
            var cookies = ((IChannel)session.VimService).GetProperty<IHttpCookieContainerManager>()?.CookieContainer;
            if (cookies != null)
                request.CookieContainer = cookies;

            Log(logProvider, "Downloading " + datastorePath, MethodBase.GetCurrentMethod().Name);
            // A non-success HTTP status makes GetResponse throw a WebException, which the caller
            // reports as a failed download. The local file is created only after a response has
            // arrived.
            using (var response = request.GetResponse())
            using (var input = response.GetResponseStream())
            using (var output = File.Create(localPath))
            {
                input.CopyTo(output);
            }
        }

        /// <summary>
        /// Name of the datacenter that holds the machine (an ESXi host answers with ha-datacenter).
        /// </summary>
        private static string GetDatacenterName(SessionManager session, ManagedObjectReference mor, ILogProvider logProvider)
        {
            var current = mor;
            // Walks up the parent chain from the machine until a Datacenter is reached, reading
            // each parent with the type of the current object.
            while (current != null && current.type != "Datacenter")
            {
                current = DataAccessHelper.GetPropertyMor(session, current, current.type, "parent", logProvider);
            }
            // If the chain ends without a datacenter, the name ha-datacenter is used.
            return current == null ? "ha-datacenter" : DataAccessHelper.GetProperty(session, current, "Datacenter", "name", logProvider).ToString();
        }

        #endregion

        #region Restore: disks, datastore and the new machine's spec

        /// <summary>
        /// The file-backed disks of a config, keyed by device key, with the datastore taken from
        /// the "[datastore] path" of the file.
        /// </summary>
        public static IEnumerable<Vmdk> GetVmdksData(VirtualMachineConfigInfo config, ILogProvider logProvider)
        {
            // As an iterator, nothing runs until it is enumerated, and a config without devices
            // yields nothing.
            if (config?.hardware?.device == null)
                yield break;

            foreach (var disk in config.hardware.device.OfType<VirtualDisk>())
            {
                // Disks without a file backing have no file to record and are left out, with a
                // trace.
                if (!(disk.backing is VirtualDeviceFileBackingInfo backing))
                {
                    Log(logProvider, $"Disk {disk.key} has no file backing and is skipped", MethodBase.GetCurrentMethod().Name);
                    continue;
                }

                string uuid = null, changeId = null;
                // Backing types other than these three keep a null uuid and changeId.
                switch (backing)
                {
                    case VirtualDiskFlatVer2BackingInfo flat: uuid = flat.uuid; changeId = flat.changeId; break;
                    case VirtualDiskSeSparseBackingInfo seSparse: uuid = seSparse.uuid; changeId = seSparse.changeId; break;
                    case VirtualDiskRawDiskMappingVer1BackingInfo rdm: uuid = rdm.uuid; changeId = rdm.changeId; break;
                }

                // Key is the device key as an invariant string, the form that CloneVirtualMachine
                // matches. DiskCapacity prefers capacityInBytes; otherwise, for example, 41943040
                // KB gives 42949672960 bytes.
                yield return new Vmdk
                {
                    Key = disk.key.ToString(CultureInfo.InvariantCulture),
                    Uuid = uuid,
                    Filename = backing.fileName,
                    DiskCapacity = disk.capacityInBytesSpecified ? disk.capacityInBytes : disk.capacityInKB * 1024,
                    ChangeId = changeId,
                    Datastore = DatastoreOf(backing.fileName)
                };
            }
        }

        /// <summary>
        /// Datastore of the machine's configuration file.
        /// </summary>
        public static string GetVmDatastore(VirtualMachineConfigInfo config)
        {
            // A config without a configuration file path throws ALTERR_VMWAREVMHELPER_006.
            if (config?.files?.vmPathName == null)
                throw new Exception("ALTERR_VMWAREVMHELPER_006");

            return DatastoreOf(config.files.vmPathName);
        }

        private static string DatastoreOf(string datastorePath)
        {
            if (datastorePath == null)
                return null;

            // Takes the text between the first '[' and the first ']': "[ds1] vm1/vm1.vmx" gives
            // "ds1". Without brackets the result is null.
            int open = datastorePath.IndexOf('['), close = datastorePath.IndexOf(']');
            return open >= 0 && close > open ? datastorePath.Substring(open + 1, close - open - 1) : null;
        }

        /// <summary>
        /// Turns the backed-up config into that of a new machine named name: its files go to a
        /// folder of that name on datastore, each disk to "[its datastore] name/its file name" as
        /// vmdks give it. The new machine gets its own uuids. With keepSwapPath the swap placement
        /// and the snapshot, suspend and log directories of the original are kept.
        /// </summary>
        public static void CloneVirtualMachine(VirtualMachineConfigInfo config, string name, string datastore, List<Vmdk> vmdks, bool keepSwapPath, ILogProvider logProvider)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            try
            {
                // The config is changed in place, so the caller's object becomes the new machine's
                // config.
                config.name = name;
                config.uuid = null;
                config.instanceUuid = null;

                // The files get only "[datastore]", with no folder or file name.
                var folder = $"[{datastore}]";
                if (config.files == null)
                    config.files = new VirtualMachineFileInfo();
                config.files.vmPathName = folder;
                // With keepSwapPath the original snapshot, suspend and log directories stay;
                // otherwise all three point to the same datastore as the files.
                if (!keepSwapPath)
                {
                    config.files.snapshotDirectory = folder;
                    config.files.suspendDirectory = folder;
                    config.files.logDirectory = folder;
                }

                foreach (var disk in (config.hardware?.device ?? new VirtualDevice[0]).OfType<VirtualDisk>())
                {
                    if (!(disk.backing is VirtualDeviceFileBackingInfo backing))
                        continue;

                    // Disks are matched to vmdks by device key; a disk without a match keeps its
                    // own file name and goes to the target datastore.
                    var vmdk = vmdks?.FirstOrDefault(v => v.Key == disk.key.ToString(CultureInfo.InvariantCulture));
                    var diskDatastore = vmdk?.Datastore ?? datastore;
                    // Only the file name is kept, whatever folder it was in. Example: backing
                    // "[ds1] old/old.vmdk", vmdk datastore "ds2" and name "restored" give "[ds2]
                    // restored/old.vmdk".
                    var fileName = Path.GetFileName((vmdk?.Filename ?? backing.fileName ?? string.Empty).Replace('/', Path.DirectorySeparatorChar));
                    backing.fileName = $"[{diskDatastore}] {name}/{fileName}";
                    // With the datastore reference cleared, only the path says where the disk
                    // goes.
                    backing.datastore = null;
                    Log(logProvider, $"Disk {disk.key} goes to {backing.fileName}", MethodBase.GetCurrentMethod().Name);
                }
            }
            catch (Exception ex)
            {
                // Failures inside the rewrite are wrapped with the new machine's name; the
                // argument checks above throw before this point and are not wrapped.
                throw new Exception("ALTERR_VMWAREVMHELPER_007|^|" + name, ex);
            }
        }

        /// <summary>
        /// The spec that creates a machine like config: its settings, and every device except the
        /// ones each new machine has anyway (IDE, PS/2, PCI and SIO controllers, keyboard, pointing
        /// device, VMCI). Added devices get negative (temporary) keys. Disks keep flat, space-efficient
        /// sparse or raw-mapping backings; only those whose uuid is in includedDisks are added when
        /// it is given. CD-ROMs lose their media; NICs on a
        /// distributed switch keep their portgroup but not their port, and nicWarning tells of it.
        /// With useDefaultExtraConfig the advanced settings (extraConfig) are not copied.
        /// </summary>
        public static VirtualMachineConfigSpec BuildConfigSpec(VirtualMachineConfigInfo config, string apiVersion, bool useDefaultExtraConfig, out bool nicWarning,
            List<string> includedDisks, ILogProvider logProvider, SessionManager session)
        {
            nicWarning = false;
            try
            {
                var versionSplit = apiVersion.Split('.');
                // Takes the major and minor parts only: "6.7.0" gives 6.7 and "5" gives 5, read in
                // the invariant culture. A null or unparsable version fails and is wrapped as
                // ALTERR_VMWAREVMHELPER_010.
                var realAPIVersion = Convert.ToDouble(versionSplit[0] + (versionSplit.Length > 1 ? "." + versionSplit[1] : string.Empty), CultureInfo.InvariantCulture);

                bool IsBuiltIn(VirtualDevice d) =>
                    d is VirtualIDEController || d is VirtualPS2Controller || d is VirtualPCIController ||
                    d is VirtualSIOController || d is VirtualKeyboard || d is VirtualMachineVMCIDevice ||
                    d is VirtualPointingDevice;

                // Keys of the built-in controllers, which the new machine already has; devices
                // attached to them keep their controllerKey.
                var builtInKeys = new HashSet<int>(config.hardware.device.Where(IsBuiltIn).Select(d => d.key));
                var changeSpecList = new List<VirtualDeviceConfigSpec>();

                foreach (var item in config.hardware.device)
                {
                    try
                    {
                        if (IsBuiltIn(item))
                            continue;

                        // Devices are changed in place. A negative key marks a device added by
                        // this spec, and a device on an added controller points to that
                        // controller's negated key: disk 2000 on controller 1000 becomes -2000 on
                        // -1000. A second call on the same config would flip the keys back.
                        item.key = -item.key;
                        if (!builtInKeys.Contains(item.controllerKey))
                            item.controllerKey = -item.controllerKey;

                        if (item is VirtualEthernetCard card)
                        {
                            // The switch and portgroup stay, while the port key and connection
                            // cookie are cleared so that the port is not reused.
                            if (card.backing is VirtualEthernetCardDistributedVirtualPortBackingInfo portBacking && portBacking.port != null)
                            {
                                portBacking.port.portKey = null;
                                portBacking.port.connectionCookie = 0;
                                portBacking.port.connectionCookieSpecified = false;
                                nicWarning = true;
                                Log(logProvider, $"NIC {item.key} will get a new port on switch {portBacking.port.switchUuid}", MethodBase.GetCurrentMethod().Name);
                            }
                        }
                        else if (item is VirtualMachineVideoCard videoCard)
                        {
                            videoCard.useAutoDetect = false;
                            videoCard.useAutoDetectSpecified = true;
                            // Auto-detection of video settings is turned off in every case, and
                            // the 3D renderer setting is dropped for API 5 and below.
                            if (realAPIVersion <= 5)
                                videoCard.use3dRenderer = null;
                        }
                        else if (item is VirtualCdrom cdrom)
                        {
                            // An empty remote ATAPI device leaves the drive with no media or host
                            // device attached.
                            cdrom.backing = new VirtualCdromRemoteAtapiBackingInfo
                            {
                                useAutoDetectSpecified = true,
                                useAutoDetect = false,
                                deviceName = ""
                            };
                        }
                        else if (item is VirtualDisk disk)
                        {
                            string uuid;
                            switch (disk.backing)
                            {
                                case VirtualDiskFlatVer2BackingInfo flat:
                                    uuid = flat.uuid;
                                    // With parent and changeId cleared, the new disk is created on
                                    // its own and not as a child of another disk; eagerlyScrub is
                                    // left unspecified.
                                    flat.parent = null;
                                    flat.changeId = null;
                                    flat.eagerlyScrubSpecified = false;
                                    // From API 6.5 on, the datastore reference is dropped, leaving
                                    // the file name to place the disk.
                                    if (realAPIVersion >= 6.5)
                                        flat.datastore = null;
                                    break;
                                case VirtualDiskSeSparseBackingInfo seSparse:
                                    uuid = seSparse.uuid;
                                    seSparse.parent = null;
                                    seSparse.changeId = null;
                                    if (realAPIVersion >= 6.5)
                                        seSparse.datastore = null;
                                    break;
                                case VirtualDiskRawDiskMappingVer1BackingInfo rdm:
                                    // A raw mapping keeps its LUN (lunUuid, deviceName); only the
                                    // mapping file is created.
                                    uuid = rdm.uuid;
                                    rdm.changeId = null;
                                    if (realAPIVersion >= 6.5)
                                        rdm.datastore = null;
                                    break;
                                default:
                                    Log(logProvider, $"Disk {item.key} has an unsupported backing and is left out", MethodBase.GetCurrentMethod().Name);
                                    // Inside the switch, continue moves on to the next device, so
                                    // this disk gets no spec.
                                    continue;
                            }

                            // With includedDisks null every supported disk is added; otherwise
                            // only those whose backing uuid is listed.
                            if (includedDisks != null && !includedDisks.Contains(uuid))
                                continue;
                        }
                        else if (item is VirtualController controller)
                        {
                            // The controller's device list is cleared; its devices attach through
                            // their own controllerKey.
                            controller.device = null;
                        }

                        // fileOperation create is sent only for disks, so only their files are
                        // created; other devices are added with no file operation.
                        changeSpecList.Add(new VirtualDeviceConfigSpec
                        {
                            operation = VirtualDeviceConfigSpecOperation.add,
                            operationSpecified = true,
                            fileOperation = VirtualDeviceConfigSpecFileOperation.create,
                            fileOperationSpecified = item is VirtualDisk,
                            device = item
                        });
                    }
                    catch (Exception ex)
                    {
                        // The key in the message is the negated one if the failure comes after the
                        // key was flipped.
                        throw new Exception("ALTERR_VMWAREVMHELPER_009|^|" + item.key, ex);
                    }
                }

                // uuid, instanceUuid, name and files come from config, so after
                // CloneVirtualMachine the new machine gets the new name and paths with no uuids
                // set. Change tracking is switched off, and extraConfig entries whose key contains
                // ctkEnabled are dropped to match, while entries with a null key are kept.
                var configSpec = new VirtualMachineConfigSpec
                {
                    deviceChange = changeSpecList.ToArray(),
                    annotation = config.annotation,
                    bootOptions = config.bootOptions,
                    changeTrackingEnabled = false,
                    changeTrackingEnabledSpecified = true,
                    cpuAllocation = config.cpuAllocation,
                    cpuHotAddEnabled = config.cpuHotAddEnabled,
                    cpuHotAddEnabledSpecified = true,
                    cpuHotRemoveEnabled = config.cpuHotRemoveEnabled,
                    cpuHotRemoveEnabledSpecified = true,
                    extraConfig = useDefaultExtraConfig || config.extraConfig == null
                        ? null
                        : config.extraConfig.Where(o => o.key == null || !o.key.Contains("ctkEnabled")).ToArray(),
                    files = config.files,
                    flags = config.flags,
                    guestId = config.guestId,
                    instanceUuid = config.instanceUuid,
                    memoryAllocation = config.memoryAllocation,
                    memoryHotAddEnabled = config.memoryHotAddEnabled,
                    memoryHotAddEnabledSpecified = true,
                    memoryMB = config.hardware.memoryMB,
                    memoryMBSpecified = true,
                    name = config.name,
                    numCPUs = config.hardware.numCPU,
                    numCPUsSpecified = true,
                    numCoresPerSocket = config.hardware.numCoresPerSocket,
                    numCoresPerSocketSpecified = true,
                    swapPlacement = config.swapPlacement,
                    tools = config.tools,
                    uuid = config.uuid,
                    vAssertsEnabled = config.vAssertsEnabled,
                    vAssertsEnabledSpecified = true,
                    version = config.version,
                    virtualICH7MPresent = config.hardware.virtualICH7MPresent,
                    virtualICH7MPresentSpecified = true,
                    virtualSMCPresent = config.hardware.virtualSMCPresent,
                    virtualSMCPresentSpecified = true
                };

                // Settings of later API versions are sent only when the version is high enough:
                // "5.0" gets this block, and "5.1" and above get both blocks.
                if (realAPIVersion >= 5)
                {
                    configSpec.firmware = config.firmware;
                    configSpec.maxMksConnections = config.maxMksConnections;
                    configSpec.maxMksConnectionsSpecified = true;
                    configSpec.memoryReservationLockedToMax = config.memoryReservationLockedToMax;
                    configSpec.memoryReservationLockedToMaxSpecified = true;
                }

                if (realAPIVersion >= 5.1)
                {
                    configSpec.latencySensitivity = config.latencySensitivity;
                    configSpec.nestedHVEnabled = config.nestedHVEnabled;
                    configSpec.nestedHVEnabledSpecified = true;
                    configSpec.scheduledHardwareUpgradeInfo = config.scheduledHardwareUpgradeInfo;
                    configSpec.vPMCEnabled = config.vPMCEnabled;
                    configSpec.vPMCEnabledSpecified = true;
                }

                return configSpec;
            }
            catch (Exception ex)
            {
                // Failures outside a single device, such as a bad apiVersion, end here with the
                // config's name.
                throw new Exception($"ALTERR_VMWAREVMHELPER_010|^|{config?.name}", ex);
            }
        }

        #endregion

        private static void Log(ILogProvider logProvider, string text, string methodName, Exception ex = null)
        {
            // Without a log provider nothing is traced.
            if (logProvider == null)
                return;

            var label = logProvider.GetTypeMethodLabel(Type.ToString(), methodName);
            if (ex == null)
                logProvider.Trace(label, text);
            else
                logProvider.Trace(label, text, ex);
        }
    }
}
