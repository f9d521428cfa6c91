/*
 * Keeps a Hyper-V VM's replicated disks as full files in per-file chain folders, folds each later
 * version's delta into them, and attaches or detaches a VM built on a chosen version. In Add mode,
 * CreateDifferencingDisk receives incoming disk data as delta files. FinalizeFiles then writes
 * reverse deltas, merges, moves and retires the previous version, recording each stage in State so
 * Rollback can undo an interrupted finalize from wherever it stopped. In Attach mode,
 * AttachVersion locks a committed version range, and PrepareVmForAttach relinks the chain disks'
 * parents and builds differencing disks in the VM folder. DetachVersion either removes the VM and
 * restores the chain, or moves the chain disks into the VM folder and empties the repository.
 * Database access is serialized with lock(dbPath) or PerformTransaction, and disk header rewrites
 * are paired with .parentdelta or .mklivedelta files that RollbackParentDeltas can merge back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Base.VirtualDisks;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Providers.Replication.Data;
using Lannoto.Providers.Replication.Providers.Target.Base;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Replication.Providers.Target.Delta
{
    /// <summary>
    /// Delta-based target repository; db, State, Versions, Paths, deleteWait and the Attach*
    /// properties it works with are inherited from the base class, and the methods here keep their
    /// changes to them inside lock(dbPath) or PerformTransaction.
    /// </summary>
    internal class ReplicationRepositoryProvider : Target.Base.ReplicationRepositoryProvider
    {
        /// <summary>
        /// Only forwards its dependencies to the base; the two fixed flags passed there are false
        /// and true for every instance of this provider.
        /// </summary>
        public ReplicationRepositoryProvider(Guid serverId, Guid instanceId, VmIdentifier vm, BackupLocation location, ReplicationOpenMode mode, Func<string, ILogProvider, IHyperVSharedRestoreOperations> hyperVRestoreOperations, Func<string, IReplicationHostAttachProvider> attachProvider, IReplicationAllowedOperationsProvider replicationAllowedOperationsProvider, IDisposableTemporaryFolderProvider tempFolder, ILogProvider logger) : base(serverId, instanceId, vm, location, mode, false, true, hyperVRestoreOperations, attachProvider, replicationAllowedOperationsProvider, tempFolder, logger)
        {
        }
        /// <summary>
        /// Picks the version to attach and locks every version its files depend on; its callers
        /// invoke it inside a PerformTransaction. The newest fully committed version always wins
        /// over initialVersion, which is used only when nothing is fully committed yet. Returns
        /// that version, its file list and the database extra details.
        /// </summary>
        private Tuple<DateTime, ReplicationFile[], ReplicationExtraDetails> LockVersion(DateTime initialVersion)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            // Versions are read once into an array; the range scan below is a contiguous window
            // only if this array is in ascending order, because SkipWhile and TakeWhile stop at
            // the first element that fails their test.
            var versions = db.Versions.ToArray();
            var lastFullyCommittedVersion = versions.LastOrDefault(v => v.FullyCommitted);
            // Example: versions v1 to v4 where v4 is not fully committed and initialVersion is v2
            // gives v3, the last committed one; with no committed version at all initialVersion is
            // kept and must then exist in the table.
            var version = lastFullyCommittedVersion == default(ReplicationVersion) ? initialVersion : lastFullyCommittedVersion.Version;

            logger.Trace(this, currentMethod, $"Latest available Version: {version}");
            if (version != initialVersion)
            {
                logger.Trace(this, currentMethod, $"WARNING: attaching version {version} instead of {initialVersion}");
            }

            // One attach per repository: a non-empty AttachGuid or any locked version means an
            // earlier attach has not been detached yet.
            if (AttachGuid != Guid.Empty || versions.Any(x => x.Locked))
            {
                throw new Exception("A VM has already been attached in this session");
            }

            // Can only fail when no version is fully committed, because otherwise the chosen
            // version was taken from this same array.
            if (Array.Find(versions, v => v.Version == version) == default(ReplicationVersion))
            {
                throw new Exception("could not find version in database");
            }
            // A file's chain can begin in an earlier version, so the oldest StartVersion among the
            // chosen version's files marks where the dependency range starts.
            var startVersion = db.Files(version).Min(x => x.StartVersion);
            // Example: if the files of v4 start at v2, then v2, v3 and v4 are checked; each must
            // be unlocked and fully committed, otherwise the attach fails before anything is
            // locked.
            foreach (var v in versions.SkipWhile(x => x.Version < startVersion).TakeWhile(x => x.Version <= version))
            {
                if (v.Locked)
                {
                    throw new Exception($"version is locked: {v.Version}");
                }
                if (!v.FullyCommitted)
                {
                    throw new Exception($"version is not fully committed: {v.Version}");
                }
            }
            // Locks the whole range at once; the failure path of AttachVersion and DetachVersion
            // later unlock from the first to the last locked version, which relies on this range
            // being the only locked one.
            db.LockVersionsRange(startVersion, version);
            // The file list is read again after locking; ExtraDetails carries the
            // CustomerDisplayName that AttachVersion uses to name the attach folder.
            return Tuple.Create(version, db.Files(version).ToArray(), db.ExtraDetails);
        }

        /// <summary>
        /// Attaches a VM built from a repository version and returns the new VM's guid. It
        /// validates, rolls back any interrupted add, locks a version range (waiting first if an
        /// add is mid-finalize), prepares chain parents and config, has the host attach the VM,
        /// records the attach, then tries to start the VM. Until the host attach succeeds, any
        /// failure unlocks the range, undoes parent edits and removes the attach folder.
        /// </summary>
        public override Guid AttachVersion(DateTime version, string attachVmName, CancellationToken token)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            logger.Trace(this, currentMethod, $"Attaching Version: {version}");
            // The repository must have been opened in Attach mode; PrepareVmForAttach also returns
            // empty results outside it.
            if (mode != ReplicationOpenMode.Attach)
            {
                throw new Exception("repository must be opened in Attach mode");
            }
            if (version == default(DateTime))
            {
                throw new ArgumentNullException(nameof(version));
            }
            // Only UTC versions are accepted; a Local or Unspecified DateTime is rejected even
            // when it names the same instant.
            if (version.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException(nameof(version));
            }
            ReplicationFile[] files = null;
            ReplicationExtraDetails details = null;

            token.ThrowIfCancellationRequested();

            bool waitForAddLockClear = false;
            if (IsVmAttached)
            {
                throw new Exception("vm is already attached");
            }
            // Rollback runs first so that a finalize left half done by an interrupted add is
            // undone before versions are read; if an add session holds the rollback lock it
            // returns without doing anything.
            Rollback(token);
            PerformTransaction(() =>
            {
                // States that mean an update or finalize is in progress only set
                // waitForAddLockClear, so the wait for the add session happens after this
                // transaction has finished.
                VmFolderState state = State;
                switch (state)
                {
                    case VmFolderState.Clean:
                    case VmFolderState.UpToDate:
                    case VmFolderState.CorruptAttached:
                    case VmFolderState.CorruptForAttach:
                        break;
                    case VmFolderState.Updating:
                    case VmFolderState.CopyingMapping:
                    case VmFolderState.CreatingDelta:
                    case VmFolderState.Merging:
                    case VmFolderState.Moving:
                    case VmFolderState.Deleting:
                        waitForAddLockClear = true;
                        break;
                    // Any state not listed is rejected, so a new VmFolderState value has to be
                    // classified here to be attachable.
                    default:
                        throw new NotSupportedException($"{state}");
                }

                if (!waitForAddLockClear)
                {
                    var t = LockVersion(version);

                    // version may change here: LockVersion returns the newest fully committed
                    // version, and every later step uses that instead of the caller's value.
                    version = t.Item1;
                    files = t.Item2;
                    details = t.Item3;
                }
            });
            if (waitForAddLockClear)
            {
                // WaitForAddLockClear waits up to ReplicationControllerOptions.WaitLockTimeout,
                // observing token, for the add session's lock to clear; LockVersion then runs in
                // its own transaction and sees what that session left.
                lock (dbPath)
                {
                    db.WaitForAddLockClear(ReplicationControllerOptions.WaitLockTimeout, token);
                }
                PerformTransaction(() =>
                {
                    var t = LockVersion(version);

                    version = t.Item1;
                    files = t.Item2;
                    details = t.Item3;
                });
            }
            // Last cancellation check before the attach folder is created; cancellations inside
            // the try below still go through the cleanup in finally.
            token.ThrowIfCancellationRequested();
            // complete is set right after the host attach returns, so from then on finally undoes
            // nothing, even if recording the attach or starting the VM fails.
            bool complete = false;
            ReplicationAttachedVmDetails attachDetails = null;
            try
            {
                // The locked version's stored configuration version and
                // BackupControllerOptions.MaxSupportedVmConfigVersion go to the allowed-operations
                // check, which can stop the attach here; Single throws unless the version is in
                // the table exactly once.
                AllowedOperationsProvider.PerformAttachConfigurationVersionChecks(db.Versions.Single(v => v.Version.Equals(version)).ConfigurationVersion, BackupControllerOptions.MaxSupportedVmConfigVersion, logger);

                var host = attachProvider;
                var osExtra = OsExtraInfo;
                // The attach folder is created from the customer display name and the requested VM
                // name; the autorecover snapshot default guid read for that folder is passed on to
                // PrepareVmForAttach.
                var attachPath = CreateAttachFolder(details.CustomerDisplayName, attachVmName);
                var autorecoverSnapData = host.GetAutorecoverSnapshotDefaultGuid(osExtra, attachPath);
                var defaultGuid = autorecoverSnapData.Defaultguid;

                string vmConfigPath = Paths.ConfigFolder(Vm, version);

                Tuple<string, string, string>[] configPaths;
                SortedList<string, string> substitutions;
                // Rewrites the chain disks' parents (setting AttachRecovery), lays out the VM's
                // disks and config under attachPath, and returns a new VM guid along with the
                // config path triples and substitutions.
                Guid managedVmGuid = PrepareVmForAttach(version, attachPath, defaultGuid, out configPaths, out substitutions);

                token.ThrowIfCancellationRequested();

                // Maps each config identifier (Item3) to its destination under attachPath;
                // SortedList.Add throws on a repeated identifier and keeps entries ordered by
                // identifier, which is the order the host receives them in.
                SortedList<string, string> configWithDestRelativePaths = new SortedList<string, string>();
                foreach (var pathsTuple in configPaths)
                {
                    // Example: vmConfigPath C:\repo\cfg\v and Item2 C:\repo\cfg\v\Virtual
                    // Machines\a.vmcx drop the prefix and its separator, giving attachPath\Virtual
                    // Machines\a.vmcx.
                    configWithDestRelativePaths.Add(pathsTuple.Item3, Path.Combine(attachPath, pathsTuple.Item2.Substring(vmConfigPath.Length + 1)));
                }

                // Substitution values that point into the repository's config folder are
                // redirected to attachPath; String.Replace swaps every occurrence, not only the
                // leading one. Assigning through an existing key keeps key order and indexes
                // unchanged, so indexing inside the loop stays valid.
                for (int i = 0; i < substitutions.Count; i++)
                {
                    var val = substitutions.Values[i];
                    if (val.StartsWith(vmConfigPath))
                    {
                        val = val.Replace(vmConfigPath, attachPath);
                        substitutions[substitutions.Keys[i]] = val;
                    }
                }
                // The host performs the actual attach with the new managed guid, the snapshot's
                // VSS metadata, the destination config paths and the substitutions, and returns
                // the new VM's guid and name.
                attachDetails = host.AttachVm2012(attachVmName, managedVmGuid, attachPath, autorecoverSnapData.VssMetaData, configWithDestRelativePaths.Select(x => x.Value).ToList(), substitutions, details);
                complete = true;

                // DetachVersion and DetachIfAttached later read AttachGuid and AttachExtraDetails
                // to switch off and remove this VM.
                PerformTransaction(() =>
                {
                    AttachGuid = attachDetails.NewAttachedVmGuid;
                    AttachName = attachDetails.NewAttachedVmName;
                    AttachExtraDetails = details;
                });

                try
                {
                    // Failing to start the VM does not fail the attach; the VM stays attached and
                    // only a warning is logged.
                    host.TurnOnVm(attachDetails, details);
                }
                catch (Exception e)
                {
                    logger.TraceWarning(this, currentMethod, "An error occurred while turning on vm", e);
                }

                return attachDetails.NewAttachedVmGuid;
            }
            catch (OperationCanceledException e)
            {
                // Cancellation is logged and rethrown; finally still runs and cleans up while
                // complete is false.
                logger.Trace(this, currentMethod, "operation was canceled", e);
                throw;
            }
            finally
            {
                if (!complete)
                {
                    // Undoes the parent rewrites made by PrepareVmForAttach by merging each
                    // .parentdelta file back; it does nothing unless AttachRecovery is set.
                    RollbackParentDeltas(version, ".parentdelta", token);

                    PerformTransaction(() =>
                    {
                        var t = Versions;
                        // Unlocks from the first to the last locked version, the range LockVersion
                        // locked; First throws if no version is locked.
                        db.UnlockVersionsRange(t.First(x => x.Locked).Version, t.Last(x => x.Locked).Version);
                    });
                    // The folder name is read before the transaction below blanks AttachFolder, so
                    // these values still point at the folder to remove.
                    var attachFolder = AttachFolder;
                    string folder = Path.Combine(Paths.UserDataPath, AttachFolder);
                    PerformTransaction(() =>
                    {
                        AttachExtraDetails = new ReplicationExtraDetails();
                        AttachFolder = "";
                        AttachName = "";
                        AttachGuid = Guid.Empty;
                    });
                    // The folder is deleted, then polled every 100 ms until it is gone or
                    // deleteWait has passed; an exception thrown here, inside finally, replaces
                    // the one that started the cleanup.
                    if (!string.IsNullOrEmpty(attachFolder))
                    {
                        if (FolderOp.Exists(folder))
                        {
                            FolderOp.Delete(folder);
                            var start = DateTime.UtcNow;
                            while ((DateTime.UtcNow - start) < deleteWait)
                            {
                                if (!FolderOp.Exists(folder))
                                {
                                    break;
                                }
                                Thread.Sleep(100);
                            }
                            if (FolderOp.Exists(folder))
                            {
                                throw new Exception("could not delete chain folder");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns the attached VM into a standalone one by putting the full chain disks in place of
        /// the VM's differencing disks in liveFolder. It first merges back any .mklivedelta left by
        /// an earlier attempt. It then pairs each live disk with the chain file it points to and
        /// works out which live disk becomes each chain file's new parent. After an optional merge,
        /// it rewrites parents to live paths and moves every chain file over its live disk.
        /// </summary>
        private void MakeLiveDisks(DateTime attachedVersion, ReplicationFile[] files, string liveFolder, CancellationToken token)
        {
            //make live!
            RollbackParentDeltas(attachedVersion, ".mklivedelta", token);

            // Candidates are every file under liveFolder accepted by IsChainAllowedForFile; each
            // replication file is paired with its chain path for attachedVersion, built from the
            // file name of its Identifier.
            var disks = FolderSearch.GetFilePatternRecursive(liveFolder, "*").Where(ReplicationRepositoryPathProvider.IsChainAllowedForFile).ToArray();
            var fileToNewPathMapping = files.Where(x => ReplicationRepositoryPathProvider.IsChainAllowedForFile(x.Identifier)).Select(x => Tuple.Create(x, Paths.FileChainVersionPath(Vm, x.FileId, attachedVersion, Path.GetFileName(x.Identifier)))).ToArray();
            // diskToFileMapping: live disk path to (replication file, chain path) for the chain
            // disk it points at. currentDiskToCurrentChainDiskMapping: live disk path to the live
            // disk whose chain file is the parent of its own chain file.
            var diskToFileMapping = new Dictionary<string, Tuple<ReplicationFile, string>>();
            var currentDiskToCurrentChainDiskMapping = new Dictionary<string, string>();

            //get the files and their original locations
            foreach (var disk in disks)
            {
                // isVhdx follows the disk's own extension; disks for which no parent locators are
                // returned are skipped, so only live disks whose parent is one of the version's
                // chain files get mapped.
                var isVhdx = !SourceFileTypes.IsHyperVLegacyVHD(disk);
                var currentParents = VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.GetParentLocators(disk, isVhdx);
                if (currentParents == null)
                {
                    continue;
                }
                // First throws if a disk reports parent locators but none of type
                // AbsoluteWin32Path.
                var currentParent = currentParents.First(x => x.Item1 == VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.ParentLocatorType.AbsoluteWin32Path).Item2;
                // The \\?\ prefix is stripped so the path compares with FileChainVersionPath
                // output, e.g. \\?\D:\c\1.vhdx becomes D:\c\1.vhdx.
                if (currentParent.StartsWith(@"\\?\"))
                {
                    currentParent = currentParent.Substring(4);
                }
                // Matching is on the full path, ignoring case; a live disk whose parent lies
                // outside the chain is left out of every later step.
                var found = Array.Find(fileToNewPathMapping, x => string.Equals(currentParent, x.Item2, StringComparison.OrdinalIgnoreCase));
                if (found != null)
                {
                    diskToFileMapping.Add(disk, found);
                }
            }

            //find the replacement disks
            foreach (var diskAndFile in diskToFileMapping)
            {
                // This pass reads the parent of each mapped chain file rather than of the live
                // disk, to find the chain-level parent links that have to be rebuilt between live
                // disks.
                var fileContainingTheVirtualDisk = diskAndFile.Value.Item2;
                var isVhdx = !SourceFileTypes.IsHyperVLegacyVHD(fileContainingTheVirtualDisk);
                var currentParents = VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.GetParentLocators(fileContainingTheVirtualDisk, isVhdx);

                if (currentParents == null)
                {
                    continue;
                }
                var currentParent = currentParents.First(x => x.Item1 == VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.ParentLocatorType.AbsoluteWin32Path).Item2;
                if (currentParent.StartsWith(@"\\?\"))
                {
                    currentParent = currentParent.Substring(4);
                }
                var replicationFile = Array.Find(fileToNewPathMapping, x => string.Equals(currentParent, x.Item2, StringComparison.OrdinalIgnoreCase));
                if (replicationFile != null)
                {
                    // Example: chain files A and B, with B a child of A, and live disks a over A
                    // and b over B give b mapped to a, since a is the live disk whose chain file
                    // has A's FileId. First throws if no live disk sits over the parent chain
                    // file.
                    currentDiskToCurrentChainDiskMapping.Add(diskAndFile.Key, diskToFileMapping.First(x => x.Value.Item1.FileId == replicationFile.Item1.FileId).Key);
                }
            }

            //if we can't turn off the other files because someone else is replaying the chain then we needni't bother
            bool okToMerge = true;
            // Merging is allowed only when every mapped chain file that reports parent locators
            // has its parent inside this version's chain; a single parent outside it turns merging
            // off for all disks.
            foreach (var diskAndFile in diskToFileMapping)
            {
                var isVhdx = !SourceFileTypes.IsHyperVLegacyVHD(diskAndFile.Key);
                var currentParents = VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.GetParentLocators(diskAndFile.Value.Item2, isVhdx);
                if (currentParents == null)
                {
                    continue;
                }
                var currentParent = currentParents.First(x => x.Item1 == VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.ParentLocatorType.AbsoluteWin32Path).Item2;
                if (currentParent.StartsWith(@"\\?\"))
                {
                    currentParent = currentParent.Substring(4);
                }
                if (Array.Find(fileToNewPathMapping, x => string.Equals(currentParent, x.Item2, StringComparison.OrdinalIgnoreCase)) == null)
                {
                    okToMerge = false;
                    break;
                }
            }

            if (okToMerge)
            {
                foreach (var diskAndFile in diskToFileMapping)
                {
                    // The stream is opened on the live disk while its chain file, which is that
                    // disk's parent, is made writable for the duration of the merge.
                    var isVhdx = !SourceFileTypes.IsHyperVLegacyVHD(diskAndFile.Key);
                    NativeMethods.ClearReadonlyFileAttribute(diskAndFile.Value.Item2);
                    try
                    {
                        using (var stream = new VhdStream(false, diskAndFile.Key, false, isVhdx ? VhdStream.DiskType.Vhdx : VhdStream.DiskType.Vhd))
                        {
                            stream.Merge(2, token);
                        }
                    }
                    catch
                    {
                        // On failure the chain file is set back to read-only on a best-effort
                        // basis, ignoring any error from that, and the original exception is
                        // rethrown; the same pattern guards every read-only toggle in this class.
                        try { NativeMethods.SetReadonlyFileAttribute(diskAndFile.Value.Item2); }
                        catch { }
                        throw;
                    }
                    NativeMethods.SetReadonlyFileAttribute(diskAndFile.Value.Item2);
                }
            }

            //then set the parents
            foreach (var diskAndFile in currentDiskToCurrentChainDiskMapping)
            {
                // The child's chain file gets its parent set to the parent's live disk path, with
                // its previous header saved to .mklivedelta, which is deleted once SetParent
                // succeeds. In the example, chain B is pointed at a's path.
                var otherDisk = diskToFileMapping[diskAndFile.Key];
                NativeMethods.ClearReadonlyFileAttribute(otherDisk.Item2);
                try
                {
                    VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.SetParent(otherDisk.Item2, diskAndFile.Value, !SourceFileTypes.IsHyperVLegacyVHD(diskAndFile.Key), otherDisk.Item2 + ".mklivedelta");
                }
                catch
                {
                    try { NativeMethods.SetReadonlyFileAttribute(otherDisk.Item2); }
                    catch { }
                    throw;
                }
                if (FileOp.Exists(otherDisk.Item2 + ".mklivedelta"))
                {
                    FileOp.SafeDelete(otherDisk.Item2 + ".mklivedelta");
                }
                NativeMethods.SetReadonlyFileAttribute(otherDisk.Item2);
            }

            //finally move the disks back in place and prove that write permissions are ok
            foreach (var diskAndFile in diskToFileMapping)
            {
                // Each chain file is moved over its live disk, replacing the VM's differencing
                // disk, and clearing read-only makes the now-live disk writable. In the example,
                // chain B lands at b's path with its parent already pointing at a, where chain A
                // lands.
                FileOp.SafeMove(diskAndFile.Value.Item2, diskAndFile.Key, true);
                NativeMethods.ClearReadonlyFileAttribute(diskAndFile.Key);
            }
        }

        /// <summary>
        /// Deletes files directly in path whose extension matches, ignoring case, so
        /// x.vhdx.parentdelta matches .parentdelta; subfolders are not searched for that extension
        /// and only have their .DELETED entries cleared by CleanDeleted.
        /// </summary>
        private void CleanDeltaFiles(string path, string extension)
        {
            foreach (var folder in FolderSearch.GetDirectories(path))
            {
                CleanDeleted(folder);
            }
            foreach (var file in FolderSearch.GetFilePattern(path, "*"))
            {
                if (string.Equals(Path.GetExtension(Path.GetFileName(file)), extension, StringComparison.OrdinalIgnoreCase))
                {
                    FileOp.SafeDeleteEx(file, deleteWait);
                }
            }
        }

        /// <summary>
        /// Ends an attach in one of two ways, chosen by exactly one of delete and makeLive, all
        /// under lock(dbPath). Delete switches off and removes the VM and its folder; with
        /// AttachRecovery set it then undoes parent edits, verifies the chain and unlocks the
        /// versions, keeping the repository. Otherwise delete, and makeLive after moving the chain
        /// disks into the VM folder, end by emptying the repository.
        /// </summary>
        public override void DetachVersion(bool delete, bool makeLive, bool force, CancellationToken token)
        {
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            if (mode != ReplicationOpenMode.Attach)
            {
                throw new Exception("repository must be opened in Attach mode");
            }
            // Both true or both false is rejected.
            if (makeLive == delete)
            {
                throw new Exception("must either delete or make live");
            }
            lock (dbPath)
            {
                if (!IsVmAttached)
                {
                    throw new Exception("there is no tracked attached vm");
                }
                // DetachType is stored in the database, so a retried detach must repeat the first
                // choice: after a failed delete, a makeLive call is refused and vice versa, and
                // the type is cleared only when a detach finishes.
                var detachType = db.DetachType;
                if (detachType == null)
                {
                    db.DetachType = delete ? "delete" : "makelive";
                }
                else if ((detachType == "delete" && makeLive) || (detachType == "makelive" && delete))
                {
                    throw new Exception("Detach type must be: " + detachType);
                }

                var versions = Versions;
                // The newest locked version is the one that was attached, because LockVersion
                // locks from the oldest start version up to it; Last throws if nothing is locked.
                var attachedVersion = versions.Last(x => x.Locked);

                var attachGuid = AttachGuid;
                var details = AttachExtraDetails;

                // A null details skips the VM and folder handling and goes straight to the
                // repository cleanup below.
                if (details != null)
                {
                    if (attachGuid != Guid.Empty)
                    {
                        // Errors while switching off or removing the VM are logged and ignored so
                        // the repository can still be restored; for makeLive the VM is only
                        // switched off and DetachVm is not called.
                        try
                        {
                            attachProvider.SwitchOffVm(attachGuid, details, force);
                            if (!makeLive)
                            {
                                attachProvider.DetachVm(attachGuid, details);
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Trace(this, currentMethod, "An error occurred while switching off and/or deleting VM. Attempting to restore repository anyway", e);
                        }
                        // AttachGuid is cleared outside any transaction, whether or not the host
                        // calls succeeded.
                        AttachGuid = Guid.Empty;
                    }
                    // Waits for any add session to release its lock before chain files and folders
                    // are touched.
                    db.WaitForAddLockClear(ReplicationControllerOptions.WaitLockTimeout, token);
                    var attachFolderPath = Path.Combine(Paths.UserDataPath, AttachFolder);
                    if (!string.IsNullOrEmpty(AttachFolder))
                    {
                        if (FolderOp.Exists(attachFolderPath))
                        {
                            if (delete)
                            {
                                // Same delete-and-poll pattern as AttachVersion's cleanup; a
                                // folder that outlives deleteWait stops the detach with DetachType
                                // still recorded.
                                FolderOp.Delete(attachFolderPath);
                                var start = DateTime.UtcNow;
                                while ((DateTime.UtcNow - start) < deleteWait)
                                {
                                    if (!FolderOp.Exists(attachFolderPath))
                                    {
                                        break;
                                    }
                                    Thread.Sleep(100);
                                }
                                if (FolderOp.Exists(attachFolderPath))
                                {
                                    throw new Exception("could not delete chain folder");
                                }
                            }
                            else if (makeLive)
                            {
                                // These are the chain files whose paths MakeLiveDisks matches
                                // against the live disks' parents.
                                var files = Files(attachedVersion.Version);
                                //We need to remove the deltas because if the backup software was erm "long winded" in making the vm live then the disks will not have actually had its parent changed yet.
                                //We need the parents still in place for the merge so we have to delete the deltas
                                CleanDeltaFiles(Paths.ChainRootFolder(Vm), ".parentdelta");

                                // MakeLiveDisks relinks and moves the chain disks into the attach
                                // folder; the folder's file permissions are then set for the VM's
                                // guid.
                                MakeLiveDisks(attachedVersion.Version, files, attachFolderPath, token);

                                SetMakeLiveFolderFilePermissions(attachFolderPath, attachGuid);
                            }
                        }
                    }

                    // Volatile-folder state and the remaining attach fields are cleared after the
                    // folder has been handled; AttachGuid was already cleared above.
                    CleanupVolatileFolder(details);
                    PerformTransaction(() =>
                    {
                        AttachExtraDetails = new ReplicationExtraDetails();
                        AttachFolder = "";
                        AttachName = "";
                        VolatileLiveFolder = "";
                        VolatileLiveFolderCustomerName = "";
                        VolatileLiveFolderVmName = "";
                    });
                }
                // Delete path. With AttachRecovery set the chain is restored rather than
                // discarded: parent edits are merged back, source files are checked against a
                // newly built mapping, and the locked range is unlocked, keeping every version.
                if (!makeLive)
                {
                    if (db.AttachRecovery)
                    {
                        RollbackParentDeltas(attachedVersion.Version, ".parentdelta", token);

                        uint count;
                        // Compares the mapping from BuildMappingPath with the attached version's
                        // chain files, each described by its original source path and its chain
                        // path; the versions are unlocked only after this call returns.
                        MappingHelper.VerifySourceFiles(
                        BuildMappingPath(false, attachedVersion.Version, token, out count),
                        Files(attachedVersion).Where(x => ReplicationRepositoryPathProvider.IsChainAllowedForFile(x.Identifier)).Select(file => new MappingHelper.MappingSourceFile { OriginalFilename = file.FileSourcePath, SourcePath = Paths.FileChainVersionPath(Vm, file.FileId, attachedVersion.Version, Path.GetFileName(file.Identifier)) }).ToArray(), token);

                        PerformTransaction(() =>
                        {
                            db.UnlockVersionsRange(versions.First(x => x.Locked).Version, versions.Last(x => x.Locked).Version);
                            db.DetachType = null;
                        });
                        return;
                    }

                    // Without AttachRecovery the delete path discards the whole repository, just
                    // like the makeLive path below.
                    CleanupFolder(Paths.MappingRootFolder(Vm));
                    CleanupFolder(Paths.ConfigRootFolder(Vm));
                    CleanupFolder(Paths.ChainRootFolder(Vm));

                    PerformTransaction(() =>
                    {
                        // Versions are deleted newest first, and DetachType is cleared in the same
                        // transaction, so a finished detach leaves no recorded type.
                        foreach (var version in Enumerable.Reverse(Versions))
                        {
                            db.DeleteVersion(version.Version);
                        }
                        //cleanupfolder will have deleted all the dbs except this last one
                        db.ClearMappingDatabases();
                        db.DetachType = null;
                    });

                    return;
                }

                // makeLive ends with the repository emptied: mapping, config and chain folders and
                // every version record are removed.
                CleanupFolder(Paths.MappingRootFolder(Vm));
                CleanupFolder(Paths.ConfigRootFolder(Vm));
                CleanupFolder(Paths.ChainRootFolder(Vm));

                PerformTransaction(() =>
                {
                    foreach (var version in Enumerable.Reverse(Versions))
                    {
                        db.DeleteVersion(version.Version);
                    }
                    //cleanupfolder will have deleted all the dbs except this one
                    db.ClearMappingDatabases();
                    db.DetachType = null;
                });
            }
        }
        /// <summary>
        /// Switches off and removes the VM with the given guid, if there is one; forceShutdown goes
        /// to SwitchOffVm. With forceRelease any failure is logged and the call returns normally;
        /// without it the error is rethrown.
        /// </summary>
        protected override void DetachIfAttached(bool forceRelease, bool forceShutdown, Guid attachGuid)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            if (attachGuid != Guid.Empty)
            {
                try
                {
                    var details = AttachExtraDetails;
                    //will throw if the vm is not off, hence the next line
                    attachProvider.SwitchOffVm(attachGuid, details, forceShutdown);

                    attachProvider.DetachVm(attachGuid, details);
                }
                catch (Exception e)
                {
                    if (forceRelease)
                    {
                        //probably managed to delete but error'ed while deleting attach folder
                        logger.Trace(this, currentMethod, "An error occurred while detaching vm. Ignoring due to forceRelease", e);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first removal of entries whose extension is .DELETED, ignoring case, so the
        /// .deleted names FinalizeFiles creates match. Each subfolder is cleaned before it is
        /// checked itself; a matching folder is deleted and polled every 100 ms up to deleteWait,
        /// and one that survives throws. Matching files directly in path are deleted last.
        /// </summary>
        private void CleanDeleted(string path)
        {
            foreach (var folder in FolderSearch.GetDirectories(path))
            {
                CleanDeleted(folder);
                if (string.Equals(Path.GetExtension(Path.GetFileName(folder)), ".DELETED", StringComparison.OrdinalIgnoreCase))
                {
                    FolderOp.Delete(folder);
                    var sw = new Stopwatch();
                    sw.Start();
                    while (FolderOp.Exists(folder) && sw.Elapsed < deleteWait)
                    {
                        Thread.Sleep(100);
                    }
                    sw.Stop();
                    if (FolderOp.Exists(folder))
                    {
                        throw new Exception("could not delete folder \"" + folder + "\"");
                    }
                }
            }
            foreach (var file in FolderSearch.GetFilePattern(path, "*"))
            {
                if (string.Equals(Path.GetExtension(Path.GetFileName(file)), ".DELETED", StringComparison.OrdinalIgnoreCase))
                {
                    FileOp.SafeDeleteEx(file, deleteWait);
                }
            }
        }

        /// <summary>
        /// Adds this class's cleanup after the base maintenance; Rollback calls this after each of
        /// its recovery paths.
        /// </summary>
        protected override void PerformMaintenance(CancellationToken token)
        {
            base.PerformMaintenance(token);
            PerformCleanup();
        }

        /// <summary>
        /// Removes version records already marked deleted, sweeps reverse .delta files under the
        /// chain root, and clears .deleted leftovers anywhere under the VM path.
        /// </summary>
        private void PerformCleanup()
        {
            //remove any versions that need to be deleted
            PerformTransaction(() =>
            {
                // FinalizeFiles marks the superseded version deleted; its record is removed here,
                // all in one transaction.
                foreach (var version in Versions.Where(x => x.Deleted))
                {
                    db.DeleteVersion(version.Version);
                }
            });

            //remove left over delta files that may be created during a live VM restore
            foreach (var file in FolderSearch.GetFilePatternRecursive(Paths.ChainRootFolder(Vm), "*.delta"))
            {
                // Removes the reverse deltas FinalizeFiles leaves beside previous-version paths,
                // which Rollback merges during Merging, Moving and Deleting recovery;
                // PerformCleanup runs only from PerformMaintenance and the start of FinalizeFiles.
                FileOp.SafeDeleteEx(file, deleteWait);
            }

            CleanDeleted(Paths.VmPath(Vm));
        }
        /// <summary>
        /// Tells whether any of a child's parent locators points at parentPath, comparing both
        /// paths ignoring case after turning separators into backslashes. Linkage and volume
        /// locators are ignored, a relative locator is resolved against the child's directory, and
        /// an absolute locator is compared after dropping a \\?\ prefix. An unknown locator type
        /// throws.
        /// </summary>
        private bool IsParent(string childPath, string parentPath, Tuple<VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.ParentLocatorType, string>[] locators, bool vhdx)
        {
            childPath = childPath.Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\');
            parentPath = parentPath.Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\');
            foreach (var locator in locators)
            {
                var path = locator.Item2;
                switch (locator.Item1)
                {
                    case VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.ParentLocatorType.ParentLinkage:
                    case VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.ParentLocatorType.ParentLinkage2:
                    case VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.ParentLocatorType.VolumePath:
                        break;
                    case VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.ParentLocatorType.RelativePath:
                        try
                        {
                            // Example: child D:\vm\c.vhdx with relative locator ..\p\a.vhdx
                            // resolves to D:\p\a.vhdx; errors while resolving are swallowed and
                            // that locator simply does not match.
                            if (string.Equals(Path.GetFullPath(Path.Combine(Lannoto.Base.IO.Paths.GetDirectoryName(childPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)), path)).Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\'), parentPath, StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                        catch
                        {
                        }
                        break;
                    case VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.ParentLocatorType.AbsoluteWin32Path:
                        // The assignment inside the regex call strips \\?\ only when the prefix is
                        // present. If what remains contains a letter followed by a colon (the
                        // pattern is not anchored) it is used as is; otherwise \\ is put back in
                        // front. Example: \\?\C:\v\a.vhdx gives C:\v\a.vhdx, and \\?\h\s\a.vhdx
                        // gives \\h\s\a.vhdx.
                        var actuallyParent = path.StartsWith(@"\\?\") && !System.Text.RegularExpressions.Regex.IsMatch(path = path.Substring(4), @"[a-zA-Z]:.*") ? @"\\" + path : path;
                        if (string.Equals(actuallyParent, parentPath, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                        break;
                    default:
                        throw new NotSupportedException($"invalid parent locator type: {locator.Item1}");
                }
            }
            return false;
        }
        /// <summary>
        /// Undoes header edits on attachedVersion's chain files by merging each saved delta (chain
        /// path plus extension) back into its file and deleting the delta. It does nothing when
        /// AttachRecovery is not set or the version is default, and files without a valid delta are
        /// left alone. The file list is read under lock(dbPath); the merges run outside it.
        /// </summary>
        private void RollbackParentDeltas(DateTime attachedVersion, string extension, CancellationToken cancellationToken)
        {
            ReplicationFile[] files;
            lock (dbPath)
            {
                if (!db.AttachRecovery)
                {
                    return;
                }
                if (attachedVersion == default(DateTime))
                {
                    return;
                }
                files = Files(attachedVersion);
            }
            foreach (var file in files.Where(x => ReplicationRepositoryPathProvider.IsChainAllowedForFile(x.Identifier)))
            {
                var fileNewCopyPath = Paths.FileChainVersionPath(Vm, file.FileId, attachedVersion, Path.GetFileName(file.Identifier));
                var fileDeltaPath = fileNewCopyPath + extension;
                if (ReplicationDeltaProvider.CheckDeltaFileValidity(fileDeltaPath))
                {
                    //Do Merges, to get back to @parent version, if needed, and then rename all these .vhd files to .delta files, backup software will take care of rest.
                    //if i use a vhd to try to rollback to a vhdx then merge will fail, but if i use a vhdx to try to rollback to a vhd it will merge and create a vhdx, noice
                    try
                    {
                        // The chain file is writable only during the merge and returns to
                        // read-only either way; the delta is deleted only after a successful
                        // merge, so a failed run can be repeated.
                        NativeMethods.ClearReadonlyFileAttribute(fileNewCopyPath);
                        ReplicationDeltaProvider.MergeDelta(fileNewCopyPath, fileDeltaPath, cancellationToken);
                    }
                    catch
                    {
                        try { NativeMethods.SetReadonlyFileAttribute(fileNewCopyPath); }
                        catch { }
                        throw;
                    }
                    NativeMethods.SetReadonlyFileAttribute(fileNewCopyPath);
                    FileOp.SafeDeleteEx(fileDeltaPath, deleteWait);
                }
            }
        }

        /// <summary>
        /// Outside Attach mode returns Guid.Empty and null outputs without touching anything.
        /// Otherwise sets AttachRecovery, points each chain disk at the chain file of its parent
        /// for this version, saving the old header to .parentdelta, then lays out the VM folder:
        /// chain disks become new differencing disks and other config files are copied. Returns the
        /// new guid the config mappings were built with.
        /// </summary>
        protected override Guid PrepareVmForAttach(DateTime version, string vmFolder, string defaultGuid, out Tuple<string, string, string>[] configPaths, out SortedList<string, string> substitutions)
        {
            if (mode != ReplicationOpenMode.Attach)
            {
                substitutions = null;
                configPaths = null;
                return Guid.Empty;
            }
            ReplicationFile[] files;
            lock (dbPath)
            {
                files = Files(version);
                // AttachRecovery is set before any disk is changed, so RollbackParentDeltas in the
                // failure and detach paths knows .parentdelta files may need merging back.
                db.AttachRecovery = true;
            }

            //Get the ids of each virtual disk and use them to set the parents
            var idToIdentifierMapping = files.Where(x => ReplicationRepositoryPathProvider.IsChainAllowedForFile(x.Identifier)).ToDictionary(x => x.FileId, x => VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.GetIdentifier(Paths.FileChainVersionPath(Vm, x.FileId, version, Path.GetFileName(x.Identifier)), !SourceFileTypes.IsHyperVLegacyVHD(x.Identifier)));
            foreach (var file in files.Where(x => ReplicationRepositoryPathProvider.IsChainAllowedForFile(x.Identifier)))
            {
                var isVhdx = !SourceFileTypes.IsHyperVLegacyVHD(file.Identifier);
                var fileInChainPath = Paths.FileChainVersionPath(Vm, file.FileId, version, Path.GetFileName(file.Identifier));
                var currentParents = VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.GetParentLocators(fileInChainPath, isVhdx);
                
                //if i'm a snapshot but have no parent
                if (currentParents == null)
                {
                    //since trying to check if i have something like a parent and vhd means i might have to copy the file into memory first, we should just leave it
                    if (isVhdx)
                    {
                        // For a VHDX without parent locators the log is replayed with .parentdelta
                        // as the delta path, the same file RollbackParentDeltas later merges back;
                        // a VHD in that case is only set read-only.
                        try
                        {
                            NativeMethods.ClearReadonlyFileAttribute(fileInChainPath);
                            //Yea i'm a child who had a parent but seems my metadata has been corrupted cos i can't replay my log, so let's create a temp vhdx account for the log and let that keep tabs on it
                            VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.ReplayVhdxLog(fileInChainPath, fileInChainPath + ".parentdelta");
                        }
                        catch
                        {
                            try { NativeMethods.SetReadonlyFileAttribute(fileInChainPath); }
                            catch { }
                            throw;
                        }
                        NativeMethods.SetReadonlyFileAttribute(fileInChainPath + ".parentdelta");
                    }
                    NativeMethods.SetReadonlyFileAttribute(fileInChainPath);
                    continue;

                }

                // Any disk with locators must carry ParentLinkage; Guid.Parse throws if its value
                // is not a guid.
                var parent = Array.Find(currentParents, x => x.Item1 == VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.ParentLocatorType.ParentLinkage);
                if (parent == null)
                {
                    throw new Exception("could not read vhdx parent_linkage");
                }

                var linkage = Guid.Parse(parent.Item2);
                // Candidates are the other files whose identifier equals the linkage; for VHDX a
                // non-empty ParentLinkage2 adds any files matching that guid too.
                var matchingIds = idToIdentifierMapping.Where(x => x.Key != file.FileId && x.Value == linkage).Select(x => x.Key).ToArray();

                if (isVhdx)
                {
                    //in vhdx there might have been a significant change like defrag or expand so we should also consider the parent_linkage2
                    parent = Array.Find(currentParents, x => x.Item1 == VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.ParentLocatorType.ParentLinkage2);
                    if (parent != null)
                    {
                        var linkage2 = Guid.Parse(parent.Item2);
                        if (linkage2 != Guid.Empty)
                        {
                            matchingIds = matchingIds.Concat(idToIdentifierMapping.Where(x => x.Key != file.FileId && x.Value == linkage2).Select(x => x.Key)).ToArray();
                        }
                    }
                }

                //search for a parent relationship
                bool foundParent = false;
                // A single candidate is accepted without checking paths; with several, the first
                // whose FileSourcePath matches one of the child's absolute or resolved relative
                // locators through IsParent is chosen.
                foreach (var matchingId in matchingIds)
                {
                    var parentFile = files.First(x => x.FileId == matchingId);
                    //if possible find the parent with the matching fileSource path else settle for one with a matching id
                    if ((matchingIds.Length == 1) || (IsParent(file.FileSourcePath, parentFile.FileSourcePath, currentParents, isVhdx)))
                    {
                        try
                        {
                            NativeMethods.ClearReadonlyFileAttribute(fileInChainPath);
                            // SetParent points the chain file at its parent's chain path for the
                            // same version and saves the previous header to .parentdelta; both
                            // files end up read-only.
                            VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.SetParent(fileInChainPath, Paths.FileChainVersionPath(Vm, parentFile.FileId, version, Path.GetFileName(parentFile.Identifier)), isVhdx, fileInChainPath + ".parentdelta");
                        }
                        catch
                        {
                            try { NativeMethods.SetReadonlyFileAttribute(fileInChainPath); }
                            catch { }
                            throw;
                        }
                        NativeMethods.SetReadonlyFileAttribute(fileInChainPath);
                        NativeMethods.SetReadonlyFileAttribute(fileInChainPath + ".parentdelta");
                        foundParent = true;
                        break;
                    }
                }
                if (!foundParent)
                {
                    // A chain disk with parent locators but no matched parent stops the attach;
                    // AttachVersion's cleanup then merges back the .parentdelta files already
                    // written.
                    throw new Exception("could not map parent path for file: " + file.Identifier);
                }
            }

            var configPath = Paths.ConfigFolder(Vm, version);
            // This guid becomes the attached VM's managed guid; ConfigPathMappings also receives
            // defaultGuid and fills substitutions.
            var guid = Guid.NewGuid();

            substitutions = new SortedList<string, string>();
            configPaths = Paths.ConfigPathMappings(Vm, version, Files(version), hyperVRestoreOperations, guid, defaultGuid, substitutions).ToArray();

            //uses the pre chain guids this time because they are the file identifiers
            var rawConfigPaths = Paths.ConfigPathMappings(Vm, version, Files(version), hyperVRestoreOperations, false).ToArray();
            // configPaths and rawConfigPaths are read at the same index, so both mappings have to
            // list the same files in the same order; destinations are the part after the version's
            // config folder appended to vmFolder.
            for (int i = 0; i < configPaths.Length; i++)
            {
                var rawFile = rawConfigPaths[i];
                var dest = Path.Combine(vmFolder, configPaths[i].Item2.Substring(configPath.Length + 1));
                var folder = Lannoto.Base.IO.Paths.GetDirectoryName(dest.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));
                if (!FolderOp.Exists(folder))
                {
                    FolderOp.Create(folder);
                }
                // Chain disks are not copied: an empty differencing disk is created at the
                // destination, typed VHD or VHDX by identifier, from rawFile.Item1 and the
                // matching file's VhdGuidIdentifier; First throws if no file matches the
                // identifier.
                if (ReplicationRepositoryPathProvider.IsChainAllowedForFile(rawFile.Item3))
                {
                    //if it i send a vhdx via a vhd the backupsoftware gets annoyed and stores the actual vhd in the vhd_set file and the dodgy block bat xml thing in the vhdx. It restores ok but then we can't use it
                    //it's visible in the synthetic rct thing, but the vhds all have the same guid
                    using (VhdStream.CreateDisk(dest, rawFile.Item1, SourceFileTypes.IsHyperVLegacyVHD(rawFile.Item3) ? VhdStream.DiskType.Vhd : VhdStream.DiskType.Vhdx, VhdStream.DiskSubType.Differencing, files.First(x => string.Equals(rawFile.Item3, x.Identifier, StringComparison.OrdinalIgnoreCase)).VhdGuidIdentifier, 0, 0, 0, CancellationToken.None, null)) { }
                }
                else
                {
                    // Other config files are copied and made writable.
                    FileOp.SafeCopy(rawFile.Item2, dest);
                    NativeMethods.ClearReadonlyFileAttribute(dest);
                }
            }
            return guid;
        }
        /// <summary>
        /// Only Add-mode sessions can be aborted; other modes throw. Status moves to
        /// WaitingForRollback first and a Clean folder goes straight to Aborted. Otherwise queued
        /// work is flushed before PerformAbort rolls back, and a cancellation between steps leaves
        /// the status at WaitingForRollback.
        /// </summary>
        internal override void AbortVersion(Action<ReplicationSessionStatus> stateChange, CancellationToken token, Action flushQueue)
        {
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            switch (mode)
            {
                case ReplicationOpenMode.Add:
                    logger.Trace(this, currentMethod, "setting session state to WaitingForRollback");
                    stateChange(ReplicationSessionStatus.WaitingForRollback);

                    token.ThrowIfCancellationRequested();

                    var vmState = State;
                    if (vmState == VmFolderState.Clean)
                    {
                        logger.Trace(this, currentMethod, "state is clean, nothing to abort");
                        stateChange(ReplicationSessionStatus.Aborted);
                        logger.Trace(this, currentMethod, "session state set to Aborted");
                        return;
                    }
                    logger.Trace(this, currentMethod, "flushing queue");
                    flushQueue();
                    logger.Trace(this, currentMethod, "queue flushed");
                    token.ThrowIfCancellationRequested();

                    logger.Trace(this, currentMethod, "aborting");
                    PerformAbort(token);
                    logger.Trace(this, currentMethod, "aborted");
                    token.ThrowIfCancellationRequested();
                    break;

                default:
                    throw new NotSupportedException($"invalid enum state: {mode}"); }
            stateChange(ReplicationSessionStatus.Aborted);
            logger.Trace(this, currentMethod, "session state set to Aborted");
        }

        /// <summary>
        /// Single-version deletion is not supported by this provider; superseded versions are
        /// retired by FinalizeFiles and removed by PerformCleanup.
        /// </summary>
        protected override void DeleteVersion(DateTime version, CancellationToken token)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creates a zero-length new file; FileMode.CreateNew throws if the path already exists,
        /// and FileShare.Read lets others read it while it is open.
        /// </summary>
        protected override void CreateFullDisk(bool vhdx, string newFilePath, long size, int blockSize, Guid newGuid, int sectorSize)
        {
            using (new CompatibleFileStream(newFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read)) { }
        }

        /// <summary>
        /// Later versions of a disk are written as delta files of the given size, which
        /// FinalizeFiles then merges into the previous version's file.
        /// </summary>
        protected override void CreateDifferencingDisk(bool vhdx, string newFilePath, string previousVersionFilePath, long size)
        {
            ReplicationDeltaProvider.CreateDeltaFile(newFilePath, size);
        }

        /// <summary>
        /// Returns where data for fileId at version should be written. isVhdx and isVirtual can be
        /// true only for chain files, and isVirtual also requires the file not to be the first
        /// version in its chain; these reads share one lock(dbPath).
        /// </summary>
        public override string FilePathForUpdate(ulong fileId, DateTime version, out bool isVirtual, out bool isVhdx)
        {
            if (fileId == 0)
            {
                // fileId 0 counts as missing and is reported as ArgumentNullException; a default
                // or non-UTC version is rejected as in AttachVersion.
                throw new ArgumentNullException(nameof(fileId));
            }
            if (version == default(DateTime))
            {
                throw new ArgumentNullException(nameof(version));
            }
            if (version.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException(nameof(version));
            }
            string identifier;
            bool isChainAllowed;

            lock (dbPath)
            {
                identifier = db.FileName(fileId);
                isChainAllowed = ReplicationRepositoryPathProvider.IsChainAllowedForFile(identifier);
                isVhdx = isChainAllowed && !SourceFileTypes.IsHyperVLegacyVHD(identifier);
                isVirtual = isChainAllowed && !db.IsFileFirstVersionInChain(fileId);
            }
            //if i'm not in the chain send back the place i should be
            if (!isChainAllowed)
            {
                // Non-chain files resolve to their place in the version's config folder.
                return Paths.ConfigPath(Vm, version, identifier, Files(version), hyperVRestoreOperations, false);
            }
            //send back the place i was meant to be before it moved everything to this chain thing
            return Paths.FileChainVersionPath(Vm, fileId, version, Path.GetFileName(identifier));
        }

        /// <summary>
        /// Folds the new version into the previous one stage by stage, recording each stage in
        /// State so Rollback knows how far it got. CreatingDelta writes reverse deltas, Merging
        /// applies each new delta to the old file, Moving renames the old file to the new version's
        /// path, and Deleting retires the previous version by renaming its leftovers to .deleted.
        /// With no earlier version there is nothing to fold and it returns after cleanup.
        /// </summary>
        protected override void FinalizeFiles(DateTime version, CancellationToken token)
        {
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            logger.Trace(this, currentMethod, "FinalizeFiles started");

            PerformCleanup();

            var files = Files(version);

            var previousVersion = Versions.Where(x => x.Version < version).OrderByDescending(x => x.Version).Select(x => x.Version).FirstOrDefault();
            if (previousVersion == default(DateTime))
            {
                return;
            }

            State = VmFolderState.CreatingDelta;
            logger.Trace(this, currentMethod, "Current Vm Folder State is CREATING DELTA");

            foreach (var file in files)
            {
                // Files unchanged in this version (StartVersion equals EndVersion) and non-chain
                // files are skipped in every stage.
                if (file.StartVersion == file.EndVersion || !ReplicationRepositoryPathProvider.IsChainAllowedForFile(file.Identifier))
                {
                    continue;
                }
                var fileOldCopyPath = Paths.FileChainVersionPath(Vm, file.FileId, previousVersion, Path.GetFileName(file.Identifier));
                var fileNewCopyPath = Paths.FileChainVersionPath(Vm, file.FileId, version, Path.GetFileName(file.Identifier));
                // The reverse delta sits beside the old file; Rollback merges it into the old file
                // to bring back the previous version's content after a partial or complete merge.
                var fileDeltaPath = fileOldCopyPath + ".delta";
                // A delta left by an earlier attempt is deleted first.
                if (FileOp.Exists(fileDeltaPath))
                {
                    FileOp.SafeDeleteEx(fileDeltaPath, deleteWait);
                }
                ReplicationDeltaProvider.CreateReverseDelta(fileOldCopyPath, fileNewCopyPath, fileDeltaPath, token);

                NativeMethods.SetReadonlyFileAttribute(fileDeltaPath);
            }
            logger.Trace(this, currentMethod, "CREATING DELTA finished");

            State = VmFolderState.Merging;
            logger.Trace(this, currentMethod, "Current Vm Folder State is MERGING");

            foreach (var file in files)
            {
                if (file.StartVersion == file.EndVersion || !ReplicationRepositoryPathProvider.IsChainAllowedForFile(file.Identifier))
                {
                    continue;
                }
                var fileOldCopyPath = Paths.FileChainVersionPath(Vm, file.FileId, previousVersion, Path.GetFileName(file.Identifier));
                var fileNewCopyPath = Paths.FileChainVersionPath(Vm, file.FileId, version, Path.GetFileName(file.Identifier));
                // The new version's delta is merged into the old full file, which then holds the
                // new content, and the delta is deleted afterwards.
                NativeMethods.ClearReadonlyFileAttribute(fileOldCopyPath);
                try
                {
                    ReplicationDeltaProvider.MergeDelta(fileOldCopyPath, fileNewCopyPath, token);
                }
                catch
                {
                    try { NativeMethods.SetReadonlyFileAttribute(fileOldCopyPath); }
                    catch { }
                    throw;
                }
                NativeMethods.SetReadonlyFileAttribute(fileOldCopyPath);
                FileOp.SafeDeleteEx(fileNewCopyPath, deleteWait);
            }
            logger.Trace(this, currentMethod, "MERGE DELTA finished");

            State = VmFolderState.Moving;
            logger.Trace(this, currentMethod, "Current Vm Folder State is MOVING");

            foreach (var file in files)
            {
                if (file.StartVersion == file.EndVersion || !ReplicationRepositoryPathProvider.IsChainAllowedForFile(file.Identifier))
                {
                    continue;
                }
                var fileOldCopyPath = Paths.FileChainVersionPath(Vm, file.FileId, previousVersion, Path.GetFileName(file.Identifier));
                var fileNewCopyPath = Paths.FileChainVersionPath(Vm, file.FileId, version, Path.GetFileName(file.Identifier));
                // After this the full file sits at the new version's path and the previous path is
                // empty; Rollback in Moving or Deleting moves it back when needed.
                FileOp.SafeMove(fileOldCopyPath, fileNewCopyPath, true);
            }
            logger.Trace(this, currentMethod, "MOVING finished");

            State = VmFolderState.Deleting;
            logger.Trace(this, currentMethod, "Current Vm Folder State is DELETING");

            files = Files(previousVersion);
            // Marks the previous version deleted and returns per-file instructions; its files are
            // renamed rather than deleted, so CleanDeleted removes them during a later
            // PerformCleanup.
            var instructions = db.MarkVersionDeletedWithInstructions(previousVersion);

            foreach (var instruction in instructions)
            {
                //since the version is getting deleted there must be a file to which it refers

                var file = files.First(x => x.FileId == instruction.FileId);

                string path = ReplicationRepositoryPathProvider.IsChainAllowedForFile(file.Identifier) ? Paths.FileChainVersionPath(Vm, file.FileId, previousVersion, file.Identifier) : Paths.ConfigPath(Vm, previousVersion, file.Identifier, files, hyperVRestoreOperations, false);
                if (FileOp.Exists(path))
                {
                    // An existing .deleted target is deleted first so the rename can go ahead.
                    var destPath = path + ".deleted";
                    if (FileOp.Exists(destPath))
                    {
                        FileOp.SafeDeleteEx(destPath, deleteWait);
                    }
                    FileOp.SafeMove(path, destPath, false);
                }

                // A DeleteChain instruction retires the whole chain folder for that file id: any
                // older .deleted copy is deleted and polled away, throwing after deleteWait, then
                // the folder is renamed.
                if (ReplicationRepositoryPathProvider.IsChainAllowedForFile(file.Identifier) && instruction.DeleteChain)
                {
                    path = Paths.FileChainPath(Vm, file.FileId);
                    var deletedChainPath = path + ".deleted";
                    if (FolderOp.Exists(deletedChainPath))
                    {
                        FolderOp.Delete(deletedChainPath);
                        var sw = new Stopwatch();
                        sw.Start();
                        while (FolderOp.Exists(deletedChainPath) && sw.Elapsed < deleteWait)
                        {
                            Thread.Sleep(100);
                        }
                        sw.Stop();
                        if (FolderOp.Exists(deletedChainPath))
                        {
                            throw new Exception("could not delete folder \"" + deletedChainPath + "\"");
                        }
                    }
                    FolderOp.SafeMove(path, deletedChainPath, true);
                }
            }

            // The previous config folder is renamed to .deleted; Rollback in the Deleting state
            // expects exactly one of the folder and its .deleted twin to exist.
            var configFolder = Paths.ConfigFolder(Vm, previousVersion);
            if (FolderOp.Exists(configFolder))
            {
                var deletedConfigFolder = configFolder + ".deleted";
                FolderOp.SafeMove(configFolder, deletedConfigFolder, true);
            }
            logger.Trace(this, currentMethod, "DELETE finished");
            logger.Trace(this, currentMethod, "FinalizeFiles finished");
        }

        /// <summary>
        /// Aborting means rolling back the uncommitted version.
        /// </summary>
        protected override void PerformAbort(CancellationToken token)
        {
            Rollback(token);
        }
        /// <summary>
        /// Undoes an interrupted add using the stored State, under a database rollback lock that
        /// finally always releases; if an add session holds the lock it returns at once. Early
        /// states delete what the uncommitted version added. Merging, Moving and Deleting restore
        /// the previous version's files from the reverse deltas, delete the uncommitted version,
        /// undelete the previous one, set State to Clean and run maintenance.
        /// </summary>
        public override void Rollback(CancellationToken token)
        {
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            if (IsRollbackNeeded)
            {
                logger.Trace(this, currentMethod, "acquiring rollback lock");

                bool runMaintenance;
                lock (dbPath)
                {
                    runMaintenance = db.AcquireRollbackLock(mode, ServerId, ServerInstance, token);
                }

                if (!runMaintenance)
                {
                    logger.Trace(this, currentMethod, "rollback cannot be performed because an add session is in progress");
                    return;
                }

                try
                {
                    // IsRollbackNeeded is checked again once the lock is held, so a rollback
                    // finished by another holder in between is not repeated.
                    if (IsRollbackNeeded)
                    {
                        logger.Trace(this, currentMethod, "rollback lock acquired");

                        VmFolderState state = State;
                        DateTime uncommittedVersion;
                        DateTime previousVersion;
                        bool needMinimumData;
                        ReplicationFile[] files;
                        string mappingPath;
                        string folderPath;
                        switch (state)
                        {
                            case VmFolderState.Clean:
                                PerformMaintenance(token);
                                return;
                            // Before Merging the previous version's files are untouched, so
                            // removing what the uncommitted version added is enough; reverse
                            // .delta files from CreatingDelta are swept by the cleanup inside
                            // PerformMaintenance.
                            case VmFolderState.Updating:
                            case VmFolderState.CopyingMapping:
                            case VmFolderState.CreatingDelta:
                                lock (dbPath)
                                {
                                    db.UncommittedVersion(out uncommittedVersion, out needMinimumData);
                                }
                                files = Files(uncommittedVersion);
                                previousVersion = Versions.Where(x => x.Version < uncommittedVersion).OrderByDescending(x => x.Version).Select(x => x.Version).FirstOrDefault();

                                // Each instruction names a file written for the uncommitted
                                // version; DeleteChain also removes that file's whole chain
                                // folder.
                                foreach (var instruction in db.MarkVersionDeletedWithInstructions(uncommittedVersion))
                                {
                                    var file = files.First(x => x.FileId == instruction.FileId);
                                    string path = ReplicationRepositoryPathProvider.IsChainAllowedForFile(file.Identifier) ? Paths.FileChainVersionPath(Vm, file.FileId, uncommittedVersion, file.Identifier) : Paths.ConfigPath(Vm, uncommittedVersion, file.Identifier, files, hyperVRestoreOperations, false);
                                    if (FileOp.Exists(path))
                                    {
                                        FileOp.SafeDeleteEx(path, deleteWait);
                                    }

                                    if (ReplicationRepositoryPathProvider.IsChainAllowedForFile(file.Identifier) && instruction.DeleteChain)
                                    {
                                        path = Paths.FileChainPath(Vm, file.FileId);
                                        if (FolderOp.Exists(path))
                                        {
                                            FolderOp.Delete(path);
                                        }
                                    }
                                }

                                lock (dbPath)
                                {
                                    db.DeleteMappingDatabase(uncommittedVersion);
                                }
                                // The mapping file path depends on needMinimumData from
                                // UncommittedVersion; the CRC file and the version's config folder
                                // are removed as well.
                                mappingPath = Paths.MappingPath(Vm, uncommittedVersion, needMinimumData);
                                if (FileOp.Exists(mappingPath))
                                {
                                    FileOp.SafeDeleteEx(mappingPath, deleteWait);
                                }
                                mappingPath = Paths.MappingCrcPath(Vm, uncommittedVersion);
                                if (FileOp.Exists(mappingPath))
                                {
                                    FileOp.SafeDeleteEx(mappingPath, deleteWait);
                                }

                                folderPath = Paths.ConfigFolder(Vm, uncommittedVersion);
                                if (FolderOp.Exists(folderPath))
                                {
                                    FolderOp.Delete(folderPath);
                                }

                                // The version record and State are changed in one transaction
                                // before maintenance runs.
                                PerformTransaction(() =>
                                {
                                    db.DeleteVersion(uncommittedVersion);
                                    State = VmFolderState.Clean;
                                });
                                PerformMaintenance(token);
                                return;
                            case VmFolderState.Merging:
                            case VmFolderState.Moving:
                            case VmFolderState.Deleting:
                                lock (dbPath)
                                {
                                    db.UncommittedVersion(out uncommittedVersion, out needMinimumData);
                                }
                                files = Files(uncommittedVersion);
                                previousVersion = Versions.Where(x => x.Version < uncommittedVersion).OrderByDescending(x => x.Version).Select(x => x.Version).FirstOrDefault();

                                // With no earlier version the uncommitted one was the first, so
                                // mapping, chain and config folders are cleared instead of
                                // restored.
                                if (previousVersion == default(DateTime))
                                {
                                    lock (dbPath)
                                    {
                                        db.ClearMappingDatabases();
                                    }
                                    CleanupFolder(Paths.MappingRootFolder(Vm));
                                    CleanupFolder(Paths.ChainRootFolder(Vm));
                                    CleanupFolder(Paths.ConfigRootFolder(Vm));
                                }
                                else
                                {
                                    // Deleting had renamed the previous config folder to .deleted;
                                    // exactly one of the two must exist, and the .deleted one is
                                    // moved back.
                                    if (state == VmFolderState.Deleting)
                                    {
                                        folderPath = Paths.ConfigFolder(Vm, previousVersion);
                                        var deletedFolderPath = folderPath + ".deleted";
                                        if (FolderOp.Exists(folderPath))
                                        {
                                            if (FolderOp.Exists(deletedFolderPath))
                                            {
                                                throw new Exception("Extra directory found: \"" + deletedFolderPath + "\"");
                                            }
                                        }
                                        else
                                        {
                                            if (!FolderOp.Exists(deletedFolderPath))
                                            {
                                                throw new Exception("Missing directory: \"" + deletedFolderPath + "\"");
                                            }
                                            FolderOp.SafeMove(deletedFolderPath, folderPath, true);
                                        }
                                    }

                                    foreach (var instruction in db.MarkVersionDeletedWithInstructions(uncommittedVersion))
                                    {
                                        var file = files.First(x => x.FileId == instruction.FileId);
                                        if (ReplicationRepositoryPathProvider.IsChainAllowedForFile(file.Identifier))
                                        {
                                            // For DeleteChain instructions the file's chain folder
                                            // is removed rather than restored.
                                            if (instruction.DeleteChain)
                                            {
                                                var chainPath = Paths.FileChainPath(Vm, instruction.FileId);
                                                if (FolderOp.Exists(chainPath))
                                                {
                                                    FolderOp.Delete(chainPath);
                                                }
                                            }
                                            else
                                            {
                                                var fileNewCopyPath = Paths.FileChainVersionPath(Vm, file.FileId, uncommittedVersion, file.Identifier);
                                                // In Merging the new version's delta file may still
                                                // exist and is discarded.
                                                if (state == VmFolderState.Merging && FileOp.Exists(fileNewCopyPath))
                                                {
                                                    FileOp.SafeDeleteEx(fileNewCopyPath, deleteWait);
                                                }
                                                var fileOldCopyPath = Paths.FileChainVersionPath(Vm, file.FileId, previousVersion, file.Identifier);
                                                var fileDeltaPath = fileOldCopyPath + ".delta";
                                                // Moving or Deleting: the full file may still sit at
                                                // the new path and is moved back to the old path,
                                                // and both existing counts as an error. The reverse
                                                // delta must exist and is merged into the old file,
                                                // and is left for the *.delta sweep in
                                                // PerformCleanup.
                                                if (state == VmFolderState.Moving || state == VmFolderState.Deleting)
                                                {
                                                    if (!FileOp.Exists(fileDeltaPath))
                                                    {
                                                        throw new Exception("missing delta file: \"" + fileDeltaPath + "\"");
                                                    }
                                                    if (!FileOp.Exists(fileOldCopyPath))
                                                    {
                                                        if (!FileOp.Exists(fileNewCopyPath))
                                                        {
                                                            throw new Exception("missing file: \"" + fileNewCopyPath + "\"");
                                                        }
                                                        FileOp.SafeMove(fileNewCopyPath, fileOldCopyPath, true);
                                                    }
                                                    else if (FileOp.Exists(fileNewCopyPath))
                                                    {
                                                        throw new Exception("extra file detected \"" + fileNewCopyPath + "\"");
                                                    }
                                                    NativeMethods.ClearReadonlyFileAttribute(fileOldCopyPath);
                                                    try
                                                    {
                                                        ReplicationDeltaProvider.MergeDelta(fileOldCopyPath, fileDeltaPath, token);
                                                    }
                                                    catch
                                                    {
                                                        try { NativeMethods.SetReadonlyFileAttribute(fileOldCopyPath); }
                                                        catch { }
                                                        throw;
                                                    }
                                                    NativeMethods.SetReadonlyFileAttribute(fileOldCopyPath);
                                                }
                                                else if (state == VmFolderState.Merging)
                                                {
                                                    // Merging: the old file may already hold merged
                                                    // data, so when the reverse delta exists it is
                                                    // merged back and deleted; without a delta the old
                                                    // file is left as it is.
                                                    if (!FileOp.Exists(fileOldCopyPath))
                                                    {
                                                        throw new Exception("missing file: \"" + fileOldCopyPath + "\"");
                                                    }
                                                    if (FileOp.Exists(fileDeltaPath))
                                                    {
                                                        NativeMethods.ClearReadonlyFileAttribute(fileOldCopyPath);
                                                        try
                                                        {
                                                            ReplicationDeltaProvider.MergeDelta(fileOldCopyPath, fileDeltaPath, token);
                                                        }
                                                        catch
                                                        {
                                                            try { NativeMethods.SetReadonlyFileAttribute(fileOldCopyPath); }
                                                            catch { }
                                                            throw;
                                                        }
                                                        NativeMethods.SetReadonlyFileAttribute(fileOldCopyPath);
                                                        FileOp.SafeDelete(fileDeltaPath);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Non-chain files of the uncommitted version are
                                            // deleted from its config path.
                                            var configFilePath = Paths.ConfigPath(Vm, uncommittedVersion, file.Identifier, files, hyperVRestoreOperations, false);
                                            if (FileOp.Exists(configFilePath))
                                            {
                                                FileOp.SafeDeleteEx(configFilePath, deleteWait);
                                            }
                                        }
                                    }

                                    mappingPath = Paths.MappingPath(Vm, uncommittedVersion, needMinimumData);
                                    if (FileOp.Exists(mappingPath))
                                    {
                                        FileOp.SafeDeleteEx(mappingPath, deleteWait);
                                    }
                                    mappingPath = Paths.MappingCrcPath(Vm, uncommittedVersion);
                                    if (FileOp.Exists(mappingPath))
                                    {
                                        FileOp.SafeDeleteEx(mappingPath, deleteWait);
                                    }
                                    lock (dbPath)
                                    {
                                        db.DeleteMappingDatabase(uncommittedVersion);
                                    }
                                    folderPath = Paths.ConfigFolder(Vm, uncommittedVersion);
                                    if (FolderOp.Exists(folderPath))
                                    {
                                        FolderOp.Delete(folderPath);
                                    }
                                }

                                // The uncommitted version is deleted and the previous version,
                                // which FinalizeFiles may have marked deleted, is marked undeleted
                                // again.
                                PerformTransaction(() =>
                                {
                                    db.DeleteVersion(uncommittedVersion);
                                    db.MarkVersionUndeleted(previousVersion);
                                    State = VmFolderState.Clean;
                                });
                                PerformMaintenance(token);
                                return;
                            default:
                                throw new NotSupportedException($"unsupported enum value: {state}");
                        }
                    }
                }
                finally
                {
                    // The rollback lock is released on every exit from the try, including the
                    // early returns and exceptions.
                    logger.Trace(this, currentMethod, "releasing rollback lock");
                    lock (dbPath)
                    {
                        db.ReleaseRollbackLock();
                    }
                    logger.Trace(this, currentMethod, "rollback lock released");
                }
            }
        }

        /// <summary>
        /// Replication operations cannot complete while a VM is attached.
        /// </summary>
        protected override void PerformCommitCheck()
        {
            if (IsVmAttached)
            {
                throw new Exception("a vm is currently attached. Cannot complete replication operation");
            }
        }
    }
}
