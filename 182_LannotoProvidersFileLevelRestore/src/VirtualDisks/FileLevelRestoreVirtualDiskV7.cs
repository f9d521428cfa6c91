/*
 * Opens one disk from a backed-up virtual machine version as a readable DiscUtils disk, so files
 * can be restored from it. The constructor opens the backup repository, checks the VM's health,
 * and starts a restore session that lists the backup drives and the active drives for the
 * requested version. It then picks the active drive whose source path matches the requested path
 * and opens its data as a OnePassStreamV7. For .vhd/.avhd and .vhdx/.avhdx images it walks parent
 * locators to stack each parent disk's stream into a differencing chain before building the disk.
 * Every stream and image file it creates goes into instance lists, which are disposed on failure;
 * the restore session is ended afterwards unless the VM is to stay locked.
 */
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DataTransfer.Backup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.CommonFactories;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Streams;
using Lannoto.Providers.FileLevelRestore.Exceptions;
using Lannoto.Providers.FileLevelRestore.Interfaces;
using Lannoto.Providers.FileLevelRestore.SessionManagers;
using DiscUtils;
using DiscUtils.Partitions;
using DiscUtils.Raw;
using DiscUtils.Vhd;
using DiscUtils.Vhdx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Base;
using Lannoto.Base.Utilities.Disk;

namespace Lannoto.Providers.FileLevelRestore.VirtualDisks
{
    /// <summary>
    /// Virtual disk for file-level restore whose data streams come from the deduplicated repository
    /// through OnePassStreamV7, one stream per disk in the chain.
    /// </summary>
    public class FileLevelRestoreVirtualDiskV7 : FileLevelRestoreVirtualDisk
    {
        #region Private Members
        /// <summary>
        /// Key used to open every stream in the chain; kept so Dispose can clear it once the disk
        /// is done.
        /// </summary>
        private readonly EncryptionKey encryptionKey;
        #endregion Private Members

        #region Constructor
        /// <summary>
        /// Runs the base disposal first, then clears the key, so the key is cleared even when the
        /// disk itself is torn down.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            encryptionKey?.Clear();
        }

        /// <summary>
        /// Builds the disk in one pass; any exception disposes what was opened so far, ends the
        /// session, and is rethrown, so a half-built instance never escapes the constructor.
        /// </summary>
        public FileLevelRestoreVirtualDiskV7(IProviderFactory providerFactory, ILogProvider logger, string identifier, BackupLocation backupLocation, string customerId, string clusterId, string vmId, DateTime version, string platformFilePath, EncryptionKey password, bool isHyperV, string tempMappingPath, bool lockvm, IBackupHistoryManager bdata)
        {
            // A missing logger falls back to BlankLogProvider, so the Log calls below never need a
            // null check.
            this.logger = logger ?? new BlankLogProvider();

            if (providerFactory == null)
            {
                throw new System.ArgumentNullException(nameof(providerFactory));
            }
            this.providerFactory = providerFactory;

            Log("Entered FLR VHD Constructor", System.Reflection.MethodBase.GetCurrentMethod().Name);

            this.identifier = identifier;
            // Both lists are replaced by the out arguments of GetFileLevelRestoreDriveList; these
            // empty instances only give them a value before that call.
            var BackupDriveList = new List<BackupFile>();
            var activeDriveList = new List<BackupFile>();

            // Temporary folder that the repository provider and session manager work in; the catch
            // block disposes it if construction fails.
            temporaryFolderProvider = providerFactory.GetIDisposableTempFolderProvider(logger, "", "");

            encryptionKey = password;

            //Make sure version is set to Utc
            version = DateTime.SpecifyKind(version, DateTimeKind.Utc);

            try
            {
                // The repository provider is built on the dedup configuration and the temporary
                // folder, then pointed at the realm folder for the backup location before any VM
                // lookup.
                RepositoryProvider repositoryProvider = new RepositoryProvider(providerFactory.DedupProvider.CreateConfigurationProvider(providerFactory.ProfileFolderProvider, logger), temporaryFolderProvider.FolderPath, logger);
                repositoryProvider.OpenRealmFolder(backupLocation.ToString());

                // Health check runs before a session is opened; if it throws, the catch block
                // still disposes the temporary folder.
                repositoryProvider.CheckVmHealthForRestore(customerId, clusterId, vmId, version);

                Log("Prepare to call flr session manager", System.Reflection.MethodBase.GetCurrentMethod().Name);

                // The session manager is stored on the instance so the catch and finally blocks
                // can end the restore session.
                flrSessionManager = new FileLevelRestoreSessionManagerV7(repositoryProvider, logger, providerFactory, temporaryFolderProvider.FolderPath, customerId, clusterId, vmId, isHyperV, tempMappingPath, bdata);
                bool is2016;
                // Fills the full backup drive list (searched for parents), the active drive list
                // (searched for the requested disk), and whether the cluster is the 2016 kind,
                // which selects the branch below.
                flrSessionManager.GetFileLevelRestoreDriveList(version, out BackupDriveList, out activeDriveList, out is2016, password);

                Log($"Path to process: {platformFilePath}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                Log("BackupDriveList", System.Reflection.MethodBase.GetCurrentMethod().Name);
                foreach (BackupFile backupItem in BackupDriveList)
                {
                    Log($"Filename: {backupItem.BackupFileName}, DirectoryIdentifier: {backupItem.DirectoryIdentifier}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                }
                Log("activeDriveList", System.Reflection.MethodBase.GetCurrentMethod().Name);
                foreach (BackupFile backupFileItem in activeDriveList)
                {
                    Log($"Filename: {backupFileItem.BackupFileName}, VersionTimestamp: {backupFileItem.VersionTimestamp}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                }

                // DateTime.MinValue marks "not found"; the check after the loop treats it as a
                // failure.
                DateTime versionToReturn = DateTime.MinValue;

                //Get the correct backup to work with. The file we want to restore a disk from (we will need to convert its path to a backup folder url).
                BackupFile backupFileOfInterest = null;
                foreach (BackupFile backupFileItem in activeDriveList)
                {
                    // Ordinal, case-sensitive match against the requested path; the first active
                    // drive that matches wins.
                    if (backupFileItem.SourceFilePath.Equals(platformFilePath))
                    {
                        backupFileOfInterest = backupFileItem;
                        //Also update version to the timestamp of the backup we want to surface for restore. Do not change version for working with parent disks
                        versionToReturn = DateTime.SpecifyKind(backupFileItem.VersionTimestamp, DateTimeKind.Utc);
                        break;
                    }
                }

                //Backup file of interest should always exist - should be an exception if not.
                //VersionToReturn (active disk version) should always be valid as well.
                if (backupFileOfInterest == null || versionToReturn == DateTime.MinValue)
                {
                    // Raised when no active drive matches the path, so no stream is opened for an
                    // unknown disk.
                    throw new Exception($"Could not obtain the restore Version Timestamp for the Active Disk: {platformFilePath}");
                }

                //No need to complicate with avhdx logic if its a 2016 cluster - no avhdx there. Should always be one onepassstream version, and one zfs here.
                if (is2016)
                {
                    // Server 2016
                    Log($"Start processing server 2016 path: {platformFilePath}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    Log($"Setting timestamp to last in activeDriveList with value: {version}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    // From here the requested version is replaced by the matching drive's own
                    // timestamp, so the stream reads the backup that actually holds this disk.
                    version = versionToReturn;
                    //Add the vhd stream to the streams list
                    streams.Add(new OnePassStreamV7(providerFactory, logger, identifier, repositoryProvider, customerId, clusterId, vmId, version, platformFilePath, encryptionKey, false, tempMappingPath));
                    Log("virtual disk OnePassStream added", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    Stream vhdStream = streams.Last();
                    // Sector size is probed from the stream's data and combined with its length
                    // into a geometry; the raw disk is then opened over the stream without taking
                    // ownership of it.
                    int sectorSize = Lannoto.Base.Utilities.Disk.Helper.DiscoverSectorSize(vhdStream, logger);
                    var geometry = Geometry.FromCapacity(vhdStream.Length, sectorSize);
                    virtualDisk = new DiscUtils.Raw.Disk(vhdStream, Ownership.None, geometry);
                    Log("Opened successfully OnePassStream in DiscUtils", System.Reflection.MethodBase.GetCurrentMethod().Name);
                }
                else if (platformFilePath.EndsWith(".avhd", StringComparison.OrdinalIgnoreCase) ||
                    platformFilePath.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase))
                {
                    Log($"Start processing vhdx path: {platformFilePath}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    Log($"Setting timestamp to last in activeDriveList with value: " + version.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
                    version = versionToReturn;
                    // The requested disk's stream goes in first, so index 0 of streams and
                    // vhdImageFiles is always the deepest child and later entries are its parents
                    // in order.
                    streams.Add(new OnePassStreamV7(providerFactory, logger, identifier, repositoryProvider, customerId, clusterId, vmId, version, platformFilePath, encryptionKey, false, tempMappingPath));
                    Log("Added initial OnePassStream to streams list", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    Stream imageStream = streams.Last();
                    // Kept index-aligned with vhdImageFiles: entry i is the backup file for image
                    // i, so a relative parent locator can be resolved against the directory of the
                    // image that needs the parent.
                    var chainBackupFiles = new List<BackupFile> { backupFileOfInterest };
                    vhdImageFiles.Add(new DiscUtils.Vhd.DiskImageFile(imageStream));
                    Log("DiskImageFile added to vhdImageFiles", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    // Loops while the newest (outermost) image still reports a parent; each pass
                    // either appends one parent or stops.
                    while (vhdImageFiles[vhdImageFiles.Count - 1].NeedsParent)
                    {
                        Log("Entered while loop", System.Reflection.MethodBase.GetCurrentMethod().Name);
                        bool parentFound = false;
                        // Locators starting with .\ or ..\ are joined to the child's directory;
                        // others are taken as full paths. For example, child C:\VMs\a.avhd with
                        // locator ..\base.vhd resolves to c:\base.vhd. All are lowercased and only
                        // .avhd/.vhd targets are kept.
                        foreach (var dynamicParentLocatorPath in vhdImageFiles[vhdImageFiles.Count - 1].Information.DynamicParentLocators.Select(x =>
                        (x.StartsWith(@".\") || x.StartsWith(@"..\"))
                        ? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(chainBackupFiles[chainBackupFiles.Count - 1].PlatformFilePath), x)).ToLowerInvariant()
                        : Path.GetFullPath(x).ToLowerInvariant())
                        .Where(x => x.EndsWith(".avhd", StringComparison.OrdinalIgnoreCase)
                        || x.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase)))
                        {
                            Log("Searching for parent entry path: " + dynamicParentLocatorPath, System.Reflection.MethodBase.GetCurrentMethod().Name);
                            // Compares against each backup drive's full path, lowercased the same
                            // way, so case differences in stored paths do not stop a match; the
                            // first matching drive is used.
                            var parentBackupFile = BackupDriveList.FirstOrDefault(x => dynamicParentLocatorPath == Path.GetFullPath(x.PlatformFilePath).ToLowerInvariant());
                            if (parentBackupFile != null)
                            {
                                Log("Parent found - parentLocatorEntryPath: " + dynamicParentLocatorPath, System.Reflection.MethodBase.GetCurrentMethod().Name);
                                string processedPath = parentBackupFile.PlatformFilePath;
                                //Make sure version is Utc
                                DateTime processedTimestamp = DateTime.SpecifyKind(parentBackupFile.VersionTimestamp, DateTimeKind.Utc);
                                Log("Path and Timestamp processed", System.Reflection.MethodBase.GetCurrentMethod().Name);
                                Log($"Adding OnePassStream to streams with params identifier={identifier}, processedPath={processedPath}, processedTimestamp={processedTimestamp}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                                // Parent streams use the parent drive's own timestamp, not the
                                // child's version, since each file in the chain may come from a
                                // different backup.
                                var currentOnepassStream = new OnePassStreamV7(providerFactory, logger, identifier, repositoryProvider, customerId, clusterId, vmId, processedTimestamp, processedPath, encryptionKey, false, tempMappingPath);
                                parentFound = true;
                                streams.Add(currentOnepassStream);
                                var vhdImageFile = new DiscUtils.Vhd.DiskImageFile(currentOnepassStream);
                                vhdImageFiles.Add(vhdImageFile);
                                chainBackupFiles.Add(parentBackupFile);
                                Log("Added vhd to image files. Exiting inner foreach loop", System.Reflection.MethodBase.GetCurrentMethod().Name);
                                // Stops at the first locator that resolves, so each loop pass adds
                                // at most one parent.
                                break;
                            }

                        }
                        // When no locator matches a backup drive, the loop ends and the disk is
                        // built from the chain gathered so far.
                        if (!parentFound)
                        {
                            Log("Could not locate parent. Exit while loop", System.Reflection.MethodBase.GetCurrentMethod().Name);
                            break;
                        }
                    }
                    Log("Exiting while loop", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    // Images are passed child first; Ownership.None leaves the streams to this
                    // class's own cleanup, and footer auto-commit is turned off.
                    virtualDisk = new DiscUtils.Vhd.Disk(vhdImageFiles.ToArray(), Ownership.None) { AutoCommitFooter = false };
                    Log("Opened successfully OnePassStream in DiscUtils", System.Reflection.MethodBase.GetCurrentMethod().Name);
                }
                else if (platformFilePath.EndsWith(".avhdx", StringComparison.OrdinalIgnoreCase) ||
                         platformFilePath.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase))
                {
                    // This inner try disposes and clears the vhdx images and streams itself before
                    // rethrowing; since the lists are empty by then, the outer catch does not
                    // dispose them again.
                    try
                    {
                        Log($"Start processing avhdx path: {platformFilePath}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                        Log($"Setting timestamp to last in activeDriveList with value: {version}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                        version = versionToReturn;
                        var initialOnePassStream = new OnePassStreamV7(providerFactory, logger, identifier, repositoryProvider, customerId, clusterId, vmId, version, platformFilePath, encryptionKey, false, tempMappingPath);
                        Stream streamCleaned;
                        try
                        {
                            // The stream from the repository is passed through GetCleanVHDXStream,
                            // and only the returned stream is kept in streams.
                            streamCleaned = providerFactory.VhdxUtils.GetCleanVHDXStream(initialOnePassStream, logger);
                        }
                        catch
                        {
                            // The raw stream is not yet in streams when cleaning fails, so it is
                            // disposed here or no cleanup would reach it.
                            initialOnePassStream.Dispose();
                            throw;
                        }
                        streams.Add(streamCleaned);
                        Log("Initial avhdx OnePassStream added", System.Reflection.MethodBase.GetCurrentMethod().Name);
                        vhdxImageFiles.Add(new DiscUtils.Vhdx.DiskImageFile(streams.Last(), Ownership.None, false));
                        Log("Adding deepestVHD to vhdxImageFiles", System.Reflection.MethodBase.GetCurrentMethod().Name);
                        var chainBackupFiles = new List<BackupFile> { backupFileOfInterest };
                        // Without metadata the image cannot report its parent locators, so the
                        // chain cannot be rebuilt and the branch fails instead of opening a
                        // partial disk.
                        if (!vhdxImageFiles[vhdxImageFiles.Count - 1].HasMetadata)
                        {
                            throw new Exception("avhdx metadata not loaded correctly - cannot rebuild chain");
                        }
                        while (vhdxImageFiles[vhdxImageFiles.Count - 1].NeedsParent)
                        {
                            Log("ImageFile needs parent - Entered while loop", System.Reflection.MethodBase.GetCurrentMethod().Name);
                            var parentFound = false;
                            // Only the relative_path and absolute_win32_path entries are used.
                            // Descending key order puts relative_path first, since r sorts after
                            // a, so the relative locator is tried before the absolute one.
                            // Relative values are joined to the directory of the last file in the
                            // chain.
                            foreach (var parentLocatorEntryPath in vhdxImageFiles[vhdxImageFiles.Count - 1].Information.ParentLocatorEntries
                                .Where(x => x.Key == "relative_path" ||
                                            x.Key == "absolute_win32_path")
                                .OrderByDescending(x => x.Key)
                                .Select(x => x.Key == "relative_path"
                                    ? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(chainBackupFiles[chainBackupFiles.Count - 1].PlatformFilePath), x.Value)).ToLowerInvariant()
                                    : Path.GetFullPath(x.Value).ToLowerInvariant())
                                .Where(x => x.EndsWith(".vhdx") || x.EndsWith(".avhdx")))
                            {
                                // The stored path is lowercased before GetFullPath here, and the
                                // result is compared to the already lowercased locator path.
                                var backupFile = BackupDriveList.FirstOrDefault(x => parentLocatorEntryPath == Path.GetFullPath(x.PlatformFilePath.ToLowerInvariant()));
                                if (backupFile != null)
                                {
                                    Log("Searching for backup file: " + backupFile.BackupFileName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                                    Log("Parent found - parentLocatorEntryPath: " + parentLocatorEntryPath, System.Reflection.MethodBase.GetCurrentMethod().Name);
                                    Log("Parent found - backupFileFilename: " + backupFile.BackupFileName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                                    string processedPath = backupFile.PlatformFilePath;
                                    //Make sure version is Utc
                                    DateTime processedTimestamp = DateTime.SpecifyKind(backupFile.VersionTimestamp, DateTimeKind.Utc);
                                    Log("Path and Timestamp processed", System.Reflection.MethodBase.GetCurrentMethod().Name);
                                    Log($"Adding OnePassStream to streams with params identifier={identifier}, processedPath={processedPath}, processedTimestamp={processedTimestamp}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                                    // Each parent stream is read at that parent drive's own
                                    // timestamp.
                                    var currentOnepassStream = new OnePassStreamV7(providerFactory, logger, identifier, repositoryProvider, customerId, clusterId, vmId, processedTimestamp, processedPath, encryptionKey, false, tempMappingPath);
                                    try
                                    {
                                        streamCleaned = providerFactory.VhdxUtils.GetCleanVHDXStream(currentOnepassStream, logger);
                                    }
                                    catch
                                    {
                                        // Same as for the first stream: if cleaning fails, the raw
                                        // parent stream is disposed because it is not yet tracked
                                        // in streams.
                                        currentOnepassStream.Dispose();
                                        throw;
                                    }
                                    parentFound = true;
                                    streams.Add(streamCleaned);
                                    DiscUtils.Vhdx.DiskImageFile vhdxImageFile = new DiscUtils.Vhdx.DiskImageFile(streams.Last(), Ownership.None, false);
                                    // The cleaned stream is added to streams before the image is
                                    // built, so a metadata failure just below still leaves it to
                                    // be disposed by the catch.
                                    vhdxImageFiles.Add(vhdxImageFile);
                                    // If there are snapshot/checkpoint log issues then throw an exception
                                    if (!vhdxImageFiles[vhdxImageFiles.Count - 1].HasMetadata)
                                    {
                                        throw new Exception("avhdx metadata not loaded correctly - cannot rebuild chain");
                                    }
                                    // Added only after the metadata check passes, keeping
                                    // chainBackupFiles aligned with vhdxImageFiles for the next
                                    // relative lookup.
                                    chainBackupFiles.Add(backupFile);
                                    Log("Added vhd to image files. Exiting inner foreach loop", System.Reflection.MethodBase.GetCurrentMethod().Name);
                                    break;
                                }
                            }
                            // No resolvable parent ends the walk; the disk is built from the
                            // images found so far.
                            if (!parentFound)
                            {
                                Log("Could not locate parent. Exit while loop", System.Reflection.MethodBase.GetCurrentMethod().Name);
                                break;
                            }
                        }
                        Log("Exited while loop", System.Reflection.MethodBase.GetCurrentMethod().Name);
                        // Every image in the chain is checked for replay log problems after the
                        // walk, so one bad ancestor fails the whole disk.
                        for (int i = 0; i < vhdxImageFiles.Count; i++)
                        {
                            if (vhdxImageFiles[i].HasReplayLogIssues)
                            {
                                throw new Exception("One of the files in the chain has ReplayLog issues");
                            }
                        }
                        // Images are passed child first; Ownership.None leaves them and their
                        // streams to this class to dispose.
                        virtualDisk = new DiscUtils.Vhdx.Disk(vhdxImageFiles.ToArray(), Ownership.None);
                        Log("Opened successfully OnePassStream in DiscUtils", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    }
                    catch
                    {
                        // Images are disposed before their streams, since the images read from
                        // those streams.
                        foreach (var i in vhdxImageFiles)
                        {
                            i.Dispose();
                        }
                        vhdxImageFiles.Clear();
                        foreach (Stream stream in streams)
                        {
                            stream.Dispose();
                        }
                        streams.Clear();
                        throw;
                    }
                }
                else if (platformFilePath.EndsWith(".vmdk", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Vmware
                    Log($"Start processing vmdk path: {platformFilePath}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    Log($"Setting timestamp to last in activeDriveList with value: {version}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    version = versionToReturn;
                    // VMDK data goes to a raw disk with no geometry argument and no parent chain.
                    streams.Add(new OnePassStreamV7(providerFactory, logger, identifier, repositoryProvider, customerId, clusterId, vmId, version, platformFilePath, encryptionKey, false, tempMappingPath)); //Add the vmdk stream to the streams list
                    Log("vmdk OnePassStream added", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    Stream vmdkStream = streams.Last();
                    virtualDisk = new DiscUtils.Raw.Disk(vmdkStream, Ownership.None);
                    Log("Opened successfully OnePassStream in DiscUtils", System.Reflection.MethodBase.GetCurrentMethod().Name);
                }

                // Reached when the path has none of the handled extensions and the cluster is not
                // the 2016 kind, since no branch assigned a disk.
                if (virtualDisk == null)
                {
                    throw new Exception("NullDiscException");
                }

                // Returning from inside the try still runs the finally block, so the lockvm rule
                // below applies on success as well.
                return;
            }
            catch (Exception e)
            {
                // Images are disposed before the streams they read from, and each list is cleared
                // so later disposal finds nothing left in it.
                foreach (var imageFile in vhdImageFiles)
                {
                    imageFile.Dispose();
                }
                vhdImageFiles.Clear();
                foreach (var imageFile in vhdxImageFiles)
                {
                    imageFile.Dispose();
                }
                vhdxImageFiles.Clear();
                foreach (Stream stream in streams)
                {
                    stream.Dispose();
                }
                streams.Clear();
                // On failure the session is ended here and the temporary folder disposed before
                // the exception is logged and rethrown.
                flrSessionManager?.EndRestoreSession();
                temporaryFolderProvider?.Dispose();
                Log($"Could not open vhd at: {platformFilePath}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
                throw;
            }
            finally
            {
                // Without lockvm the session is ended as soon as construction finishes, even after
                // success; with lockvm it stays open after success and is left in
                // flrSessionManager.
                if (!lockvm)
                {
                    flrSessionManager?.EndRestoreSession();
                    flrSessionManager = null;
                }
                Log("Leaving" + System.Reflection.MethodBase.GetCurrentMethod().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }
        #endregion Constructor
    }
}
