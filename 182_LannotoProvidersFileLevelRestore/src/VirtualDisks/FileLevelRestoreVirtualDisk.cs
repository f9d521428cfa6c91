/*
 * Opens one disk from a stored backup version as a DiscUtils virtual disk, reading its bytes
 * through OnePassStream instances served by a store restore session. The constructor starts an
 * entity session and a restore session, asks a host-specific session manager for the backup and
 * active drive lists, and finds the active disk for the requested path. Depending on host type and
 * extension, it then builds a raw disk, a VHD parent chain or a VHDX parent chain. Each stream
 * handed to DiscUtils is recorded in the inherited streams list, and any failure releases what was
 * acquired before rethrowing. Dispose ends the restore session if it is still open, disposes the
 * session wrappers and clears the key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Common.Castle;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.FileLevelRestore.Interfaces;
using Lannoto.Providers.FileLevelRestore.SessionManagers;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Store.OnePass;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Utils;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using DiscUtils;
using DiscUtils.Streams;
using Lannoto.Common.Core;

namespace Lannoto.Providers.FileLevelRestore.VirtualDisks
{
    public class FileLevelRestoreVirtualDisk : BaseFileLevelRestoreVirtualDisk
    {
        /// <summary>
        /// Key passed to every OnePassStream this class creates and to the entity session
        /// descriptor; Dispose clears it last, after the sessions are closed.
        /// </summary>
        readonly EncryptionKey _encryptionKey;
        /// <summary>
        /// Wraps the store restore session; every read of StoreRestoreSession goes through its
        /// Component, so that property only works after the constructor has assigned this wrapper.
        /// </summary>
        readonly IComponentWrapper<IStoreRestoreSession> _restoreComponentWrapper;
        /// <summary>
        /// Entity session wrapper from StartEntitySession; it is created before the restore session
        /// and disposed after it, both in Dispose and in the constructor's failure path.
        /// </summary>
        readonly IComponentWrapper<ISession> _sessionWrapper;
        /// <summary>
        /// True from a successful StartRestoreSession until a successful EndRestoreSession, so
        /// neither Dispose nor the failure path ends the restore session twice.
        /// </summary>
        bool sessionStarted;

        IStoreRestoreSession StoreRestoreSession => _restoreComponentWrapper.Component;

        public override void Dispose()
        {
            // Base cleanup runs first, so the restore session is ended only after the inherited
            // resources have been released.
            base.Dispose();

            // Success is reported whenever the session is still open; if ending it throws, the
            // flag stays true and the error is only logged, so the wrappers and key are still
            // released.
            if (sessionStarted)
            {
                try
                {
                    StoreRestoreSession.EndRestoreSession(GroundLayerOperationStatus.Success);
                    sessionStarted = false;
                }
                catch (Exception oex)
                {
                    Tracer.Warn("Failed to end restore session", oex);
                }
            }

            // Wrappers are disposed only after the restore session they serve has been ended.
            _restoreComponentWrapper?.Dispose();
            _sessionWrapper?.Dispose();

            if (_encryptionKey != null)
            {
                _encryptionKey.Clear();
            }
        }

        /// <summary>
        /// Opens the active disk as a single OnePassStream, records it in streams and returns it;
        /// the ref parameter lets the caller's version take the active disk's timestamp.
        /// </summary>
        private Stream GetOneStream(IEnumerable<SourceFile> sourceFiles, string platformFilePath, DateTime timestampOfActiveDisk, ref DateTime version)
        {
            // The log shows the previous version value, which is then replaced by the active
            // disk's UTC timestamp.
            Tracer.Debug($"Setting timestamp to last in activeDriveList with value: {version}");
            version = timestampOfActiveDisk;
            // Filename is matched case-insensitively and the first hit wins; with no match, a null
            // source file is passed on to OnePassStream.
            var sourceFile = sourceFiles.FirstOrDefault(x =>
                string.Equals(x.Filename, platformFilePath, StringComparison.OrdinalIgnoreCase));

            // Recording the stream lets the constructor's failure path dispose it, because
            // DiscUtils is given it with Ownership.None.
            streams.Add(new OnePassStream(StoreRestoreSession, sourceFile, _encryptionKey));
            Tracer.Debug("Virtual disk OnePassStream added");
            return streams.Last();
        }

        /// <summary>
        /// Builds the sessions, resolves the active disk and opens the virtual disk; every step
        /// after the temporary folder runs inside a try whose catch undoes the acquired resources
        /// and whose finally may end the FLR session manager.
        /// </summary>
        public FileLevelRestoreVirtualDisk(
            IProviderFactory providerFactory,
            ILogProvider logger,
            string identifier,
            BackupLocation backupLocation,
            Guid realmId,
            string storeServiceAddress,
            string customerId,
            string clusterId,
            string vmId,
            DateTime version,
            string platformFilePath,
            EncryptionKey encryptionKey,
            HostType hostType,
            bool lockvm,
            IBackupHistoryManager bdata,
            ServiceAuthDetails authDetails
        )
        {
            // Only logger and providerFactory are checked for null here; a null authDetails or
            // path fails later inside the try and goes through the cleanup path.
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
            this.identifier = identifier;
            // Both lists are placeholders; GetFileLevelRestoreDriveList replaces them through its
            // out parameters.
            List<BackupFile> backupFilesList = new List<BackupFile>();
            var activeDriversList = new List<BackupFile>();
            var inception=SblStoreHelper.GetInception();

            // Its folder path is handed to the FLR session manager; the failure path disposes the
            // provider.
            temporaryFolderProvider = providerFactory.GetIDisposableTempFolderProvider(logger);

            _encryptionKey = encryptionKey;
            try
            {

            Tracer.Trace($"Prepare to call flr session manager, JobId {authDetails.JobId}");

                VirtualMachineIdentifier vmIdentifer = new VirtualMachineIdentifier(vmId, clusterId, customerId);

                Lannoto.Store.Contracts.Locations.BackupLocation bckLoc = backupLocation.ToSblBackupLocation();

                // The restore descriptor below reuses this descriptor's OperationStartTimeUtc, so
                // both sessions carry the same truncated start time.
                var entitySessDescriptor = new EntitySessionOperationDescriptor(authDetails.JobId, authDetails.AuthToken,
                    TimeUtils.Truncate(DateTime.UtcNow),
                    bckLoc,
                    realmId,
                    vmIdentifer,
                    "VMB9",
                    SessionType.Restore,
                    encryptionKey,
                    false,
                    true,
                    storeServiceAddress);

                var restoreOpDescriptor = new RestoreOperationDescriptor(
                    authDetails.JobId,
                    authDetails.AuthToken,
                    entitySessDescriptor.OperationStartTimeUtc, 
                    vmIdentifer, 
                    version, 
                    true, 
                    storeServiceAddress); 

                // The entity session is started before the restore session is created from the
                // same inception object.
                _sessionWrapper = inception.StartEntitySession(entitySessDescriptor, CancellationToken.None);
                _restoreComponentWrapper = inception.CreateStoreRestoreSession(restoreOpDescriptor);

                // The flag is set only after StartRestoreSession returns, so a throw from this
                // call skips EndRestoreSession in the catch.
                StoreRestoreSession.StartRestoreSession();
                sessionStarted = true;

                // Source files are looked up by Filename in every branch below to open the
                // matching OnePassStream.
                var sourceFiles = StoreRestoreSession.GetBackupVersionMappingFile().GetSourceFiles();

                // The factory picks a session manager from hostType; it shares this restore
                // session and temporary folder.
                flrSessionManager = FlrSessionManagerFactory.GetFileLevelRestoreSessionManager(
                    hostType,
                    realmId,
                    backupLocation.ToSblBackupLocation(),
                    StoreRestoreSession,
                    providerFactory,
                    temporaryFolderProvider.FolderPath,
                    vmIdentifer, bdata,
                    logger
                );

                bool isHyperV2016;
                // Fills the full backup file list, the active drive list for the requested
                // version, and whether the host is Hyper-V 2016, which decides between the raw and
                // chain branches.
                flrSessionManager.GetFileLevelRestoreDriveList(version,
                    out backupFilesList,
                    out activeDriversList,
                    out isHyperV2016,
                    encryptionKey
                    );

                Tracer.Debug("backupFiles", backupFilesList);
                Tracer.Debug("activeDrivesList", activeDriversList);

                var timestampOfActiveDisk = DateTime.MinValue;
                BackupFile activeFile = null;
                // SourceFilePath is compared case-sensitively and the first match wins, unlike the
                // case-insensitive source file lookups.
                foreach (var file in activeDriversList)
                {
                    if (file.SourceFilePath.Equals(platformFilePath))
                    {
                        activeFile = file;
                        // SpecifyKind relabels without shifting: a stored 10:00 with unspecified
                        // kind becomes 10:00 UTC.
                        timestampOfActiveDisk = DateTime.SpecifyKind(file.VersionTimestamp, DateTimeKind.Utc);
                        break;
                    }
                }

                // Also rejects a match whose timestamp is DateTime.MinValue, since that value
                // cannot be told apart from "not found".
                if (activeFile == null || timestampOfActiveDisk == DateTime.MinValue)
                {
                    throw new Exception("Could not obtain the restore Version Timestamp for the Active Disk: " +
                        platformFilePath);
                }

                SourceFile sourceFile = null;

                switch (hostType)
                {
                    case HostType.HyperV:
                        // On Hyper-V 2016 the file is opened as a raw disk whatever its extension,
                        // without following any parent chain.
                        if (isHyperV2016)
                        {
                                Tracer.Debug($"Start processing server 2016 path: {platformFilePath}");
                                var stream = GetOneStream(sourceFiles, platformFilePath, timestampOfActiveDisk, ref version);
                                // The sector size is read from the stream's content and, with the
                                // byte length, gives the geometry DiscUtils needs for a raw disk.
                                var sectorSize = DiskStreamUtils.DiscoverSectorSize(stream);
                                Geometry geo = Geometry.FromCapacity(stream.Length, sectorSize);
                                // Ownership.None leaves the stream's lifetime with the streams
                                // list, not with the Disk.
                                virtualDisk = new DiscUtils.Raw.Disk(stream, Ownership.None, geo);
                                Tracer.Debug("Opened successfully OnePassStream in DiscUtils");
                        }
                        else
                        {
                            // Legacy VHD or AVHD: the child image is opened and its parents are
                            // added until one needs no parent.
                            if (platformFilePath.EndsWith(".avhd", StringComparison.OrdinalIgnoreCase) || platformFilePath.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase))
                            {
                                Tracer.Debug($"Start processing vhdx path: {platformFilePath}");
                                var inputImageFile = GetOneStream(sourceFiles, platformFilePath, timestampOfActiveDisk, ref version);

                                // Kept in step with vhdImageFiles: entry i is the backup file
                                // behind image i, and the last entry's directory resolves relative
                                // parent locators.
                                var chainBackupFiles = new List<BackupFile> { activeFile };

                                vhdImageFiles.Add(new DiscUtils.Vhd.DiskImageFile(inputImageFile));
                                Tracer.Debug("DiskImageFile added to vhdImageFiles");

                                // Each pass tries to add one parent to the newest image; it stops
                                // at a base image or when no parent can be matched.
                                while (vhdImageFiles[vhdImageFiles.Count - 1].NeedsParent)
                                {
                                    Tracer.Debug("Entered while loop");
                                    bool found = false;
                                    // Relative locators are joined to the last chain file's
                                    // directory, e.g. "..\base.vhd" under "C:\VMs\Disk\child.avhd"
                                    // gives "c:\vms\base.vhd"; others are only normalised, and
                                    // non-VHD/AVHD paths are dropped.
                                    foreach (var dynamicParentLocatorPath in vhdImageFiles[vhdImageFiles.Count - 1].Information.DynamicParentLocators
                                                                                .Select(x => x.StartsWith(".\\") || x.StartsWith("..\\") ?
                                                                                             Path.GetFullPath(Path.Combine(Path.GetDirectoryName(chainBackupFiles[chainBackupFiles.Count - 1].PlatformFilePath), x)).ToLowerInvariant()
                                                                                        : Path.GetFullPath(x).ToLowerInvariant())
                                                                                .Where(x => x.EndsWith(".avhd", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        Tracer.Debug($"Searching for parent entry path: {dynamicParentLocatorPath}");
                                        // Both sides are compared as lowercased full paths, so a
                                        // locator differing only in case still matches its backup
                                        // file.
                                        var item = backupFilesList.FirstOrDefault(x => dynamicParentLocatorPath == Path.GetFullPath(x.PlatformFilePath).ToLowerInvariant());

                                        if (item != null)
                                        {
                                            Tracer.Debug($"Parent found - parentLocatorEntryPath: {dynamicParentLocatorPath}");
                                            var processedPath = item.PlatformFilePath;
                                            var processedTimestamp = DateTime.SpecifyKind(item.VersionTimestamp, DateTimeKind.Utc);
                                            Tracer.Debug($"Adding OnePassStream to streams with params identifier={identifier}, processedPath={processedPath}, processedTimestamp={processedTimestamp}");
                                            var parentSourceFile = sourceFiles.FirstOrDefault(x =>
                                                string.Equals(x.Filename, processedPath, StringComparison.OrdinalIgnoreCase));

                                            // The parent stream goes into streams before being
                                            // wrapped, so the failure path can dispose it.
                                            var onePassStream = new OnePassStream(StoreRestoreSession, parentSourceFile, _encryptionKey);
                                            found = true;

                                            streams.Add(onePassStream);
                                            var vhdDiskImageFile = new DiscUtils.Vhd.DiskImageFile(onePassStream);

                                            vhdImageFiles.Add(vhdDiskImageFile);
                                            chainBackupFiles.Add(item);
                                            Tracer.Debug("Added vhd to image files. Exiting inner foreach loop");
                                            break;
                                        }
                                    }

                                    // With no matching parent the chain stays as built so far and
                                    // the disk is opened from those images.
                                    if (!found)
                                    {
                                        Tracer.Warn("Could not locate parent. Exit while loop");
                                        break;
                                    }
                                }

                                // The images are ordered child first, then each parent in turn,
                                // which is the order the DiscUtils chain constructor takes.
                                virtualDisk = new DiscUtils.Vhd.Disk(vhdImageFiles.ToArray(), Ownership.None) { AutoCommitFooter = false };
                                Tracer.Debug("Opened successfully OnePassStream in DiscUtils");
                            }
                            else if (platformFilePath.EndsWith(".avhdx", StringComparison.OrdinalIgnoreCase) || platformFilePath.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase))
                            {
                                // These locals hold the most recent raw stream and image; the
                                // catch below cleans up through the lists, not through them.
                                var onePassStreamInit = default(OnePassStream);
                                var vhdxImageFileInit = default(DiscUtils.Vhdx.DiskImageFile);

                                try
                                {
                                    // Avhdx image
                                    Tracer.Debug($"Start processing avhdx path: {platformFilePath}");

                                    Tracer.Debug($"Setting timestamp to last in activeDriveList with value: {version}");
                                    // Same timestamp override as GetOneStream, done inline for the
                                    // VHDX branch.
                                    version = timestampOfActiveDisk;

                                    var activeSourceFile = sourceFiles.FirstOrDefault(x =>
                                        string.Equals(x.Filename, platformFilePath, StringComparison.OrdinalIgnoreCase));

                                    onePassStreamInit = new OnePassStream(StoreRestoreSession, activeSourceFile, _encryptionKey);

                                    Stream cleanStream;
                                    try
                                    {
                                        // The raw OnePassStream is not yet in streams, so if
                                        // wrapping it fails it is disposed here before rethrowing.
                                        cleanStream = providerFactory.VhdxUtils.GetCleanVHDXStream(onePassStreamInit, logger);
                                    }
                                    catch
                                    {
                                        onePassStreamInit.Dispose();
                                        throw;
                                    }

                                    // Only the wrapped stream returned by GetCleanVHDXStream is
                                    // recorded in streams; the image is built on it.
                                    streams.Add(cleanStream);
                                    Tracer.Debug("Initial avhdx OnePassStream added");

                                    vhdxImageFileInit = new DiscUtils.Vhdx.DiskImageFile(streams.Last(), Ownership.None);
                                    vhdxImageFiles.Add(vhdxImageFileInit);
                                    Tracer.Debug("Adding deepestVHD to vhdxImageFiles");

                                    // Same role as in the VHD branch: the last entry's directory
                                    // resolves relative_path locators of the newest image.
                                    var chainBackupFiles = new List<BackupFile> { activeFile };
                                    while (vhdxImageFiles[vhdxImageFiles.Count - 1].NeedsParent)
                                    {
                                        Tracer.Debug("ImageFile needs parent - Entered while loop");
                                        bool found = false;
                                        // Only relative_path and absolute_win32_path entries
                                        // count; descending key order puts relative_path first, so
                                        // it is tried before the absolute path, e.g.
                                        // "..\base.vhdx" beside "C:\VMs\Disk\child.avhdx" gives
                                        // "c:\vms\base.vhdx".
                                        foreach (var parentLocatorEntryPath in vhdxImageFiles[vhdxImageFiles.Count - 1].Information.ParentLocatorEntries
                                                                                .Where(x => x.Key == "relative_path" || x.Key == "absolute_win32_path")
                                                                                .OrderByDescending(x => x.Key)
                                                                                .Select(x => x.Key == "relative_path" ? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(chainBackupFiles[chainBackupFiles.Count-1].PlatformFilePath), x.Value)).ToLowerInvariant() : Path.GetFullPath(x.Value).ToLowerInvariant())
                                                                                .Where(x => x.EndsWith(".vhdx") || x.EndsWith(".avhdx")))
                                        {
                                            // Here the backup path is lowercased before
                                            // GetFullPath, while the locator path was lowercased
                                            // after it.
                                            var item = backupFilesList.FirstOrDefault(x => parentLocatorEntryPath == Path.GetFullPath(x.PlatformFilePath.ToLowerInvariant()));

                                            if (item != null)
                                            {
                                                Tracer.Debug($"Searching for backup file: {item.BackupFileName}");
                                                Tracer.Debug($"Parent found - parentLocatorEntryPath: {parentLocatorEntryPath}");
                                                var processedPath = item.PlatformFilePath;
                                                var processedTimestamp = DateTime.SpecifyKind(item.VersionTimestamp, DateTimeKind.Utc);
                                                Tracer.Debug($"Adding OnePassStream to streams with params identifier={identifier}, processedPath={processedPath}, processedTimestamp={processedTimestamp}");

                                                var parentSourceFile = sourceFiles.FirstOrDefault(x =>
                                                    string.Equals(x.Filename, processedPath, StringComparison.OrdinalIgnoreCase));

                                                // The same local is reused for each parent's raw
                                                // stream, and a wrapping failure disposes it before
                                                // rethrowing.
                                                onePassStreamInit = new OnePassStream(StoreRestoreSession, parentSourceFile, _encryptionKey);
                                                Stream parentCleanStream;
                                                try
                                                {
                                                    parentCleanStream = providerFactory.VhdxUtils.GetCleanVHDXStream(onePassStreamInit, logger);
                                                }
                                                catch
                                                {
                                                    onePassStreamInit.Dispose();
                                                    throw;
                                                }

                                                found = true;
                                                streams.Add(parentCleanStream);

                                                var vhdxFile = new DiscUtils.Vhdx.DiskImageFile(streams.Last(), Ownership.None);

                                                vhdxImageFiles.Add(vhdxFile);
                                                chainBackupFiles.Add(item);
                                                Tracer.Debug("Added vhd to image files. Exiting inner foreach loop");
                                                break;
                                            }
                                        }
                                        // No locator matched a backup file, so the chain ends here
                                        // and the disk is opened from the images found.
                                        if (!found)
                                        {
                                            Tracer.Debug("Could not locate parent. Exit while loop");
                                            break;
                                        }
                                    }

                                    // Leaf image first, then its parents, all opened with
                                    // Ownership.None.
                                    virtualDisk = new DiscUtils.Vhdx.Disk(vhdxImageFiles.ToArray(), Ownership.None);
                                    Tracer.Debug("Opened successfully OnePassStream in DiscUtils");
                                }
                                catch
                                {
                                    // Disposes every VHDX image and stream and clears both lists
                                    // before rethrowing, so the outer catch finds streams already
                                    // empty.
                                    foreach (var itemInitial in vhdxImageFiles)
                                    {
                                        itemInitial.Dispose();
                                    }
                                    vhdxImageFiles.Clear();

                                    foreach (var itemInitialTwo in streams)
                                    {
                                        itemInitialTwo.Dispose();
                                    }
                                    streams.Clear();

                                    throw;
                                }
                            }
                        }
                        break;
                    // Proxmox and plain file hosts both open a single raw disk with no geometry
                    // given, unlike the Hyper-V 2016 path.
                    case HostType.Proxmox:
                    case HostType.File:
                        Tracer.Debug($"Start processing disk path: {platformFilePath}");
                        Tracer.Debug($"Setting timestamp to last in activeDriveList with value: {version}");
                        version = timestampOfActiveDisk;

                        sourceFile = sourceFiles.FirstOrDefault(x =>
                            string.Equals(x.Filename, platformFilePath, StringComparison.OrdinalIgnoreCase));

                        streams.Add(new OnePassStream(StoreRestoreSession, sourceFile, _encryptionKey));
                        Tracer.Debug("OnePassStream disk added");
                        var diskStream = streams.Last();
                        virtualDisk = new DiscUtils.Raw.Disk(diskStream, Ownership.None);
                        Tracer.Debug("Opened successfully OnePassStream in DiscUtils");
                        break;
                    default:
                        // Thrown inside the try, so an unsupported host type still goes through
                        // the cleanup in the catch.
                        throw new NotSupportedException(nameof(hostType));
                }

                // Reached with no disk when a non-2016 Hyper-V path has none of the four handled
                // extensions.
                if (virtualDisk is null)
                {
                    throw new Exception("NullDiscException");
                }
            }
            catch (Exception ex)
            {
                // Cleanup order: streams, restore session, FLR session manager, temporary folder,
                // then both wrappers; the exception is rethrown unchanged.
                Tracer.Error($"Could not open disk: {platformFilePath}", ex);
                //dispose of objects that we own
                foreach (var ownedStream in streams)
                {
                    ownedStream.Dispose();
                }
                streams.Clear();
                if (sessionStarted)
                {
                    try
                    {
                        // Ends the session with the same status Dispose uses; a failure here is
                        // only logged, so the rest of the cleanup still runs.
                        _restoreComponentWrapper?.Component?.EndRestoreSession(GroundLayerOperationStatus.Success);
                        sessionStarted = false;
                    }
                    catch (Exception oex)
                    {
                        Tracer.Warn("Failed to end restore session ", oex);
                    }
                }

                // Setting it to null after ending it stops the finally block from ending it again.
                if (flrSessionManager != null)
                {
                    try
                    {
                        flrSessionManager?.EndRestoreSession();
                        flrSessionManager = null;
                    }
                    catch (Exception oex)
                    {
                        Tracer.Warn("Failed to end FLR restore session", oex);
                    }
                }
                if (temporaryFolderProvider != null)
                {
                    temporaryFolderProvider.Dispose();
                }
                _restoreComponentWrapper?.Dispose();
                _sessionWrapper?.Dispose();
                throw;
            }

            finally
            {
                // Runs after success and failure alike: without lockvm the FLR session manager is
                // ended once the disk is open, with lockvm it stays open.
                if (!lockvm)
                {
                    if (flrSessionManager != null)
                    {
                        flrSessionManager?.EndRestoreSession();
                        flrSessionManager = null;
                    }
                }
                Tracer.Debug("Leaving");
            }
        }
    }
}
