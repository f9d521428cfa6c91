/*
 * Restores files from backups on the local machine by listing the virtual disks in a backup
 * version, opening and mounting them, and then browsing, extracting or streaming their contents.
 * ListVirtualDisks stores the store service address, then opens an entity session and a restore
 * session to read the drive list. OpenVirtualDisk builds a disk object with that stored address
 * and registers it under a new ID. Each later call looks that ID up in one locked dictionary and
 * calls the disk outside the lock. Failed mounts go to a nested reporter so that status queries
 * return them for a few rounds.
 */
using Lannoto.Common.Castle;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Mappers.Errors;
using Lannoto.Providers.FileLevelRestore.Interfaces;
using Lannoto.Providers.FileLevelRestore.SessionManagers;
using Lannoto.Providers.FileLevelRestore.VirtualDisks;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Utils;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;


namespace Lannoto.Providers.FileLevelRestore
{
    /// <summary>
    /// Opened disks stay in memory for the life of this instance, and only CloseVirtualDisk removes
    /// them; MountVirtualDisk also calls it after a failed mount.
    /// </summary>
    public class LocalFileLevelRestoreProvider : IFileLevelRestoreProvider
    {
        /// <summary>
        /// Class used to keep track of how many times in a row that we have reported on a certain mount status,
        /// after the given amount of iterations we should remove it.
        /// </summary>
        class DriveStatusReport
        {
            public MountedDriveStatus Status { get; set; }
            /// <summary>
            /// Counts down from the value set in StatusReporter.AddStatus, and the entry is dropped
            /// when it reaches zero.
            /// </summary>
            public int ReportsLeft { get; set; }
        }

        /// <summary>
        /// Takes care of translating mounted drive statuses that are created outside of the LocalFileLevelRestoreVirtualDisk class.
        /// Used for drives that could not actually be mounted, but where we have a backup rule.
        /// (incorrect paths or rule npt exists in a given backup)
        /// </summary>
        class StatusReporter
        {
            ILogProvider LogProvider { get; set; }
            /// <summary>
            /// Every read and write of this list takes a lock on the list itself, because AddStatus
            /// and CreateReport share it.
            /// </summary>
            readonly List<DriveStatusReport> statuses = new List<DriveStatusReport>();

            public StatusReporter(ILogProvider logger)
            {
                this.LogProvider = logger;
            }

            /// <summary>
            /// Translates the status message in place before storing it, so the caller's object
            /// changes too and later reports carry the mapped text. Each entry starts with three
            /// reports left.
            /// </summary>
            public void AddStatus(MountedDriveStatus status)
            {
                TranslateErrorMessage(LogProvider, status);

                lock (statuses)
                {
                    statuses.Add(new DriveStatusReport { Status = status, ReportsLeft = 3 });
                }
            }

            /// <summary>
            /// Returns every stored status and spends one report from each. An entry added with
            /// three is returned by the next three calls and is missing from the fourth: 3 becomes
            /// 2, then 1, then 0, and at 0 it is removed.
            /// </summary>
            public List<MountedDriveStatus> CreateReport()
            {
                List<MountedDriveStatus> ret = new List<MountedDriveStatus>();

                List<DriveStatusReport> needsRemoving = new List<DriveStatusReport>();
                lock (statuses)
                {
                    foreach (DriveStatusReport status in statuses)
                    {
                        ret.Add(status.Status);

                        if (--status.ReportsLeft == 0)
                        {
                            needsRemoving.Add(status);
                        }
                    }
                    // Removal happens after the first loop, because removing from a List while a
                    // foreach is enumerating it throws InvalidOperationException.
                    foreach (DriveStatusReport remove in needsRemoving)
                    {
                        statuses.Remove(remove);
                    }
                }

                return ret;
            }
            /// <summary>
            /// Replaces status.ErrorMessage with the mapped text of the first item built from the
            /// exception. When no exception is given, it builds from a new exception that wraps the
            /// current message. If the mapper returns null or null text, the message becomes empty.
            /// If no items are built, the message stays unchanged.
            /// </summary>
            public static void TranslateErrorMessage(ILogProvider logger, MountedDriveStatus status, Exception ex = null)
            {
                ErrorMessage xlt = new ErrorMessage();

                if (ex != null)
                {
                    xlt.BuildFromException(DateTime.Now, ex);
                }
                else
                {
                    xlt.BuildFromException(DateTime.Now, new Exception(status.ErrorMessage));
                }

                if (xlt.Items.Count > 0)
                {
                    var errorMessage = ErrorMessageMapper.Map(xlt.Items[0], null);
                    status.ErrorMessage = errorMessage?.ErrorText ?? string.Empty;
                }
            }
        }

        private readonly ILogProvider logger;
        private readonly IProviderFactory providerFactory;
        /// <summary>
        /// Registry of opened disks keyed by the ID made in OpenVirtualDisk. It is also the lock
        /// object for every lookup, add and remove, so all of them are serialized against each
        /// other.
        /// </summary>
        private readonly Dictionary<string, BaseFileLevelRestoreVirtualDisk> fileLevelRestoreVirtualDisks;
        /// <summary>
        /// Holds statuses for mounts that never reached a registered disk, and for disks that
        /// failed to mount and were then closed.
        /// </summary>
        private readonly StatusReporter erroneousMountAttempts;
        private const string DatePattern = "yyyy-MM-dd HH-mm-ss";

        /// <summary>
        /// Obtained once when the provider is built and shared by every drive-list call.
        /// </summary>
        private readonly Inception inception;
        /// <summary>
        /// Only ListVirtualDisks sets this, while GetBackupLocationDriveList and OpenVirtualDisk
        /// read it. It is null until ListVirtualDisks has run, and afterwards it holds the address
        /// from the most recent call.
        /// </summary>
        private string storeServiceAddress;

        public LocalFileLevelRestoreProvider(IProviderFactory providerFactory, ILogProvider logger)
        {
            // The fields are set before the null check so that Log can write through the logger
            // when providerFactory is missing. The logger itself may be null, which Log allows.
            this.logger = logger;
            this.providerFactory = providerFactory;
            fileLevelRestoreVirtualDisks = new Dictionary<string, BaseFileLevelRestoreVirtualDisk>();
            erroneousMountAttempts = new StatusReporter(logger);

            if (providerFactory == null)
            {
                Log("providerFactory cannot be null", System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw new ArgumentNullException("providerFactory");
            }

            inception = SblStoreHelper.GetInception();
        }
        /// <summary>
        /// Reads the list of backed-up drive files for one VM at one backup version. An entity
        /// session and a restore session are opened in nested using blocks. A session manager for
        /// the host type is then built over the started restore session and a temporary folder, and
        /// it fills the file list. The other out values are discarded.
        /// </summary>
        public List<BackupFile> GetBackupLocationDriveList(BackupLocation backupLocation, Guid realmId, string customerId, string clusterId, string vmId, DateTime version, EncryptionKey password, HostType hostType, ServiceAuthDetails serviceAuthDetails, IBackupHistoryManager bdata = null)
        {
            IFileLevelRestoreSessionManager flrSessionManager = null;
            // SpecifyKind changes only the Kind flag: 10:00 with Kind Local stays 10:00 and is
            // from then on treated as 10:00 UTC, with no shift.
            version = DateTime.SpecifyKind(version, DateTimeKind.Utc);

            try
            {
                using (IDisposableTemporaryFolderProvider tempFolderProvider = providerFactory.GetIDisposableTempFolderProvider(logger))
                {
                    var VmID = new VirtualMachineIdentifier(vmId, clusterId, customerId);
                    // The operation start time is the current UTC time truncated by TimeUtils. The
                    // entity session descriptor below reuses the same value, so both descriptors
                    // carry one start time.
                    var restoreOperationDescriptor = new RestoreOperationDescriptor(serviceAuthDetails.JobId, serviceAuthDetails.AuthToken, TimeUtils.Truncate(DateTime.UtcNow), VmID, version, true, storeServiceAddress);

                    List<BackupFile> computedFilenames;

                    // The contract backup location is mapped to the store's own location type, and
                    // that mapped value goes to both the session descriptor and the session
                    // manager factory.
                    Lannoto.Store.Contracts.Locations.BackupLocation sblBackupLocation = BackupLocationMapper.ToSblBackupLocation(backupLocation);

                    EntitySessionOperationDescriptor sessionOperationDescriptor = new EntitySessionOperationDescriptor(
                        serviceAuthDetails.JobId, serviceAuthDetails.AuthToken, restoreOperationDescriptor.OperationStartTimeUtc,
                        sblBackupLocation, realmId, VmID, "VMB9", SessionType.Restore, password, false,
                        true, storeServiceAddress);

                    using (inception.StartEntitySession(sessionOperationDescriptor, CancellationToken.None))
                    {
                        using (IComponentWrapper<IStoreRestoreSession> restoreSession = inception.CreateStoreRestoreSession(restoreOperationDescriptor))
                        {
                            Tracer.Info($"Setting up flrSessionManager for {restoreOperationDescriptor.Entity} jobId {serviceAuthDetails.JobId}", this);
                            // The restore session is started before its component is handed to the
                            // session manager factory.
                            restoreSession.Component.StartRestoreSession();

                            flrSessionManager = FlrSessionManagerFactory.GetFileLevelRestoreSessionManager(hostType, realmId, sblBackupLocation,
                                restoreSession.Component, providerFactory, tempFolderProvider.FolderPath, VmID, bdata, logger);

                            Tracer.Info($"Call GetFileLevelRestoreDriveList with timestamp={version}, pass={password != null}", this);
                            flrSessionManager.GetFileLevelRestoreDriveList(version, out _, out computedFilenames, out _, password);
                        }
                    }
                    Tracer.Info($"flrSessionManager set up successfully for {restoreOperationDescriptor.Entity}", this);
                    return computedFilenames;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error($"ListVirtualDisks Exception", ex, this);
                // The bare throw keeps the original stack trace. ListVirtualDisks catches the same
                // exception and traces it a second time at Info level.
                throw;
            }
            finally
            {
                // This finally block runs after the using blocks have already disposed the restore
                // session, the entity session and the temporary folder, so EndRestoreSession runs
                // after those are gone. The call is skipped if the failure came before the manager
                // was created.
                if (flrSessionManager != null)
                {
                    Tracer.Info("Ending Restore Session", this);
                    flrSessionManager.EndRestoreSession();
                }
            }
        }
        /// <summary>
        /// Stores the address before delegating, and later OpenVirtualDisk calls reuse it. Returns
        /// only each file's SourceFilePath, in the order the session manager produced them.
        /// </summary>
        public string[] ListVirtualDisks(BackupLocation backupLocation, Guid realmId, string storeServiceAddress, string customerId, string clusterId, string vmId, DateTime version, EncryptionKey password, HostType hostType, ServiceAuthDetails serviceAuthDetails, IBackupHistoryManager bdata = null)
        {
            try
            {
                this.storeServiceAddress = storeServiceAddress;
                return GetBackupLocationDriveList(backupLocation, realmId, customerId, clusterId, vmId, version, password, hostType,
                    serviceAuthDetails, bdata).Select(x => x.SourceFilePath).ToArray();
            }
            catch (Exception ex)
            {
                Tracer.Info("ListVirtualDisks Exception", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Returns null for an unknown ID. The lock covers only the lookup, and RawStream is read
        /// after the lock is released.
        /// </summary>
        public Stream GetVirtualDiskStream(string virtualDiskId)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
                else
                {
                    return null;
                }
            }
            return fileLevelRestoreVirtualDisk.RawStream;
        }

        /// <summary>
        /// Builds a disk object for one file in one backup version and registers it under a fresh
        /// ID, which it returns. If the constructor throws, the error is logged and swallowed, so
        /// the caller only sees a null return. The store service address comes from the field set
        /// by the last ListVirtualDisks call.
        /// </summary>
        public string OpenVirtualDisk(BackupLocation backupLocation, Guid realmId, string customerId, string clusterId, string vmId,
            DateTime version, string platformFilePath, EncryptionKey password, HostType hostType, ServiceAuthDetails serviceAuthDetails, bool lockvm = true, IBackupHistoryManager bdata = null)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk = null;
            version = DateTime.SpecifyKind(version, DateTimeKind.Utc);
            string openedVirtualDiskID = null;
            // Format N gives 32 hex digits without hyphens. Each call makes a new GUID, so opening
            // the same file twice creates two separate entries.
            var filelevelVirtualDiskID = Guid.NewGuid().ToString("N");

            Log($"Generated GUID before calling FileLevelRestoreVirtualDisk constructor: {filelevelVirtualDiskID}", System.Reflection.MethodBase.GetCurrentMethod().Name);

            try
            {
                // Only whether a password was supplied is logged, never the key itself.
                Log($"Calling FileLevelRestoreVirtualDisk constructor with params: path: {platformFilePath}, id: {filelevelVirtualDiskID}, password: {password != null}", System.Reflection.MethodBase.GetCurrentMethod().Name);

                fileLevelRestoreVirtualDisk = new FileLevelRestoreVirtualDisk(providerFactory, logger, filelevelVirtualDiskID,
                    backupLocation, realmId, storeServiceAddress, customerId, clusterId, vmId, version, platformFilePath,
                    password, hostType, lockvm, bdata, serviceAuthDetails);

                Log("FileLevelRestoreVirtualDisk constructor returned successfully", System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            catch (Exception ex)
            {
                Log($"could not open Virtual Disk with timestamp {version} at {platformFilePath}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }

            if (fileLevelRestoreVirtualDisk != null)
            {
                lock (fileLevelRestoreVirtualDisks)
                {
                    Log($"Adding to fileLevelRestoreVirtualDisks with params: id: {filelevelVirtualDiskID}, v: {fileLevelRestoreVirtualDisk}", System.Reflection.MethodBase.GetCurrentMethod().Name);

                    // Dictionary.Add throws on a duplicate key, and a freshly generated GUID never
                    // collides with an existing entry.
                    fileLevelRestoreVirtualDisks.Add(filelevelVirtualDiskID, fileLevelRestoreVirtualDisk);

                    Log($"Added to fileLevelRestoreVirtualDisks with params: id: {filelevelVirtualDiskID}, v: {fileLevelRestoreVirtualDisk}", System.Reflection.MethodBase.GetCurrentMethod().Name);

                    openedVirtualDiskID = filelevelVirtualDiskID;
                }

                Log($"openedVirtualDiskID = {openedVirtualDiskID}", System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            return openedVirtualDiskID;
        }

        /// <summary>
        /// Takes one of three paths. If the status is already marked Failed, the reporter records
        /// it, no disk is touched, and the method returns Success. If the ID is unknown, a Failed
        /// status carrying an error code is recorded and the method returns Fail. Otherwise the
        /// disk mounts; on a non-Success result its status is recorded, the disk is closed and
        /// disposed so its ID stops working, and the method returns Fail.
        /// </summary>
        public FileLevelRestoreMountResult MountVirtualDisk(string virtualDiskId, int iscsiPort, MountedDriveStatus status)
        {
            if (status.Status == MountStatus.Failed)
            {
                Log($"Disk status is set to Failed, skipping mount attempt", MethodBase.GetCurrentMethod().Name);

                erroneousMountAttempts.AddStatus(status);
                return FileLevelRestoreMountResult.Success;
            }

            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    Log(virtualDiskId + " : Attempting mount", MethodBase.GetCurrentMethod().Name);

                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
                else
                {
                    Log(virtualDiskId + " : Not a valid Virtual Disk ID", MethodBase.GetCurrentMethod().Name);

                    // The code is stored first and then passed through TranslateErrorMessage
                    // inside AddStatus, which replaces it with mapped text when the mapper
                    // produces an item.
                    status.ErrorMessage = @"ALTERR_DISKMOUNTRESTORE_005";
                    status.Status = MountStatus.Failed;
                    erroneousMountAttempts.AddStatus(status);

                    return FileLevelRestoreMountResult.Fail;
                }
            }

            if (fileLevelRestoreVirtualDisk.Mount(iscsiPort, status) != FileLevelRestoreMountResult.Success)
            {
                Log(virtualDiskId + " : Mounting failed", MethodBase.GetCurrentMethod().Name);

                // The status goes into the reporter before CloseVirtualDisk removes the disk.
                // Without this step it would vanish from GetMountedDiskStatuses together with the
                // disk.
                erroneousMountAttempts.AddStatus(fileLevelRestoreVirtualDisk.CurrentDriveStatus);

                Log(virtualDiskId + " : Disposing", MethodBase.GetCurrentMethod().Name);

                CloseVirtualDisk(virtualDiskId);

                return FileLevelRestoreMountResult.Fail;
            }

            // Mount returned Success but the disk's status says Failed. The disk stays registered,
            // so GetMountedDiskStatuses keeps showing its status through the dictionary, and only
            // its message is translated here.
            if (fileLevelRestoreVirtualDisk.CurrentDriveStatus.Status == MountStatus.Failed)
            {
                Log(virtualDiskId + " : Partial success mount", MethodBase.GetCurrentMethod().Name);

                StatusReporter.TranslateErrorMessage(logger, fileLevelRestoreVirtualDisk.CurrentDriveStatus);
            }

            Log(virtualDiskId + " : Mount Successful", MethodBase.GetCurrentMethod().Name);

            return FileLevelRestoreMountResult.Success;
        }


        /// <summary>
        /// Used to report errors where we have not been able to open VHDs etc,
        /// nothing to do with drivespace
        /// </summary>
        public void AddErrorReport(MountedDriveStatus status)
        {
            // Entries added here appear in the next three GetMountedDiskStatuses calls and are
            // then dropped.
            erroneousMountAttempts.AddStatus(status);

        }
        /// <summary>
        /// Combines the non-null statuses of registered disks with the reporter's entries, with
        /// registered disks first. Each call spends one of the reporter's three reports per entry,
        /// so the same failure stops appearing after three calls.
        /// </summary>
        public List<MountedDriveStatus> GetMountedDiskStatuses()
        {
            List<MountedDriveStatus> mountStatus = new List<MountedDriveStatus>();

            lock (fileLevelRestoreVirtualDisks)
            {
                foreach (KeyValuePair<string, BaseFileLevelRestoreVirtualDisk> vd in fileLevelRestoreVirtualDisks)
                {
                    BaseFileLevelRestoreVirtualDisk current = vd.Value;
                    if (current.CurrentDriveStatus != null)
                    {
                        mountStatus.Add(current.CurrentDriveStatus);
                    }
                }
            }

            // Runs after the disk lock is released; the reporter takes its own lock.
            var errors = erroneousMountAttempts.CreateReport();
            mountStatus.AddRange(errors);

            return mountStatus;
        }
        /// <summary>
        /// Compares all four values, ignoring case, with each registered disk's status and returns
        /// true on the first match. Disks with no status yet are skipped. Disks closed after a
        /// failed mount are no longer registered, so neither kind counts as mounted.
        /// </summary>
        public bool DiskAlreadyMounted(string customerId, string clusterId, string virtualMachineSystemId, string fileName)
        {
            lock (fileLevelRestoreVirtualDisks)
            {
                foreach (KeyValuePair<string, BaseFileLevelRestoreVirtualDisk> mountedDisk in fileLevelRestoreVirtualDisks)
                {
                    var mountStatus = mountedDisk.Value.CurrentDriveStatus;
                    if (mountStatus == null)
                    {
                        continue;
                    }

                    bool isMounted = string.Equals(customerId, mountStatus.VirtualMachineCustomerId, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(clusterId, mountStatus.VirtualMachineClusterId, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(virtualMachineSystemId, mountStatus.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(fileName, mountStatus.PlatformFilename, StringComparison.OrdinalIgnoreCase);

                    if (isMounted)
                    {
                        return isMounted;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// This method disposes the BaseFileLevelRestoreVirtualDisk coressponding to the input virtualDiskId.
        /// The Operation performed is:
        ///     Lock the 'fileLevelRestoreVirtualDisks', which is a collection of BaseFileLevelRestoreVirtualDisk.
        ///     if fileLevelRestoreVirtualDisks contains the id, remove the disk from it and dispose it.
        /// </summary>
        /// <param name="virtualDiskId">The ID of the disk</param>
        public bool CloseVirtualDisk(string virtualDiskId)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                    fileLevelRestoreVirtualDisks.Remove(virtualDiskId);
                }
                else
                {
                    return false;
                }
            }
            // Dispose runs outside the lock, so a slow dispose does not hold up other lookups. By
            // this point the disk can no longer be reached by its ID, and closing the same ID
            // again returns false.
            fileLevelRestoreVirtualDisk.Dispose();
            return true;
        }

        public int[] ListValidPartitions(string virtualDiskId)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
                else
                {
                    // An unknown ID returns null here, whereas OpenPartition returns InvalidDiskId
                    // and the bool methods return false.
                    return null;
                }
            }
            return fileLevelRestoreVirtualDisk.Partitions;
        }

        /// <summary>
        /// The partition number is passed to the disk unchanged, and only an unknown ID is answered
        /// here.
        /// </summary>
        public FileLevelRestoreOpenPartitionResult OpenPartition(string virtualDiskId, int partitionNumber)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk = null;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
                else
                {
                    return FileLevelRestoreOpenPartitionResult.InvalidDiskId;
                }
            }
            return fileLevelRestoreVirtualDisk.OpenPartition(partitionNumber);
        }

        /// <summary>
        /// Unlike OpenPartition, an unknown ID gives the same false as a close that the disk itself
        /// rejected.
        /// </summary>
        public bool ClosePartition(string virtualDiskId, int partitionNumber)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk = null;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
            }
            return fileLevelRestoreVirtualDisk != null && fileLevelRestoreVirtualDisk.ClosePartition(partitionNumber);
        }

        public bool SynchronousListAvailable()
        {
            // is always able to provide synchronous list functionality
            return true;
        }

        /// <summary>
        /// Looks the disk up under the lock and calls it outside, like the other per-disk methods.
        /// Returns null for an unknown ID and also when the disk returns null.
        /// </summary>
        public string[] ListFiles(string virtualDiskId, string directoryPath)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk = null;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
            }
            return fileLevelRestoreVirtualDisk?.ListFiles(directoryPath);
        }

        public string[] ListDirectories(string virtualDiskId, string directoryPath)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk = null;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
            }
            return fileLevelRestoreVirtualDisk?.ListDirectories(directoryPath);
        }

        /// <summary>
        /// Returns false both for an unknown ID and when the disk reports false. The &amp;&amp;
        /// means the disk is never called when the lookup failed.
        /// </summary>
        public bool ListFilesAsync(string virtualDiskId, string directoryPath)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk = null;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
            }
            return fileLevelRestoreVirtualDisk != null && fileLevelRestoreVirtualDisk.ListFilesAsync(directoryPath);
        }

        public bool ListDirectoriesAsync(string virtualDiskId, string directoryPath)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk = null;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
            }
            return fileLevelRestoreVirtualDisk != null && fileLevelRestoreVirtualDisk.ListDirectoriesAsync(directoryPath);
        }

        /// <summary>
        /// Fixed value, independent of any disk or argument.
        /// </summary>
        public int MaxBatchSize()
        {
            return 50;
        }

        /// <summary>
        /// The paths array and destination go to the disk unchanged, and an unknown ID returns
        /// false before anything is extracted.
        /// </summary>
        public bool ExtractFiles(string virtualDiskId, string[] paths, string destinationPath)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk = null;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
            }
            return fileLevelRestoreVirtualDisk != null && fileLevelRestoreVirtualDisk.ExtractFiles(paths, destinationPath);
        }

        public bool ExtractDirectory(string virtualDiskId, string path, string destinationPath)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk = null;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
            }
            return fileLevelRestoreVirtualDisk != null && fileLevelRestoreVirtualDisk.ExtractDirectory(path, destinationPath);
        }

        /// <summary>
        /// Returns true whenever the ID is registered, whatever the disk's EndOperation did. The
        /// disk stays registered afterwards, and only CloseVirtualDisk removes it.
        /// </summary>
        public bool EndOperation(string virtualDiskId)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk = null;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
            }

            if (fileLevelRestoreVirtualDisk == null)
            {
                return false;
            }

            fileLevelRestoreVirtualDisk.EndOperation();
            return true;
        }

        /// <summary>
        /// Returns null for an unknown ID, and also when the disk itself returns null, so callers
        /// cannot tell the two cases apart.
        /// </summary>
        public FileLevelRestoreResult GetResults(string virtualDiskId)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk = null;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
            }
            return fileLevelRestoreVirtualDisk?.GetResults();
        }

        /// <summary>
        /// The ruleset and credentials are forwarded as given to the disk's ExtractRuleset, and an
        /// unknown ID returns false.
        /// </summary>
        public bool ExtractRuleset(string virtualDiskId, SortedList<string, bool> ruleset, string destination, string domain, string username, string password)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk = null;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
            }
            return fileLevelRestoreVirtualDisk != null && fileLevelRestoreVirtualDisk.ExtractRuleset(ruleset, destination, domain, username, password);
        }

        public bool FileStreamSupported()
        {
            return true;
        }

        /// <summary>
        /// Returns null for an unknown ID. DisposeFileStream takes only the disk ID, with no path,
        /// to release what this opened.
        /// </summary>
        public Stream GetFileStream(string virtualDiskId, string path)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk = null;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
            }
            return fileLevelRestoreVirtualDisk?.GetFileStream(path);
        }

        public bool DisposeFileStream(string virtualDiskId)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk = null;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
            }

            // Returns false for an unknown ID and when the disk's own DisposeFileStream returns
            // false.
            return fileLevelRestoreVirtualDisk != null && fileLevelRestoreVirtualDisk.DisposeFileStream();
        }

        public bool Skip(string virtualDiskId)
        {
            BaseFileLevelRestoreVirtualDisk fileLevelRestoreVirtualDisk = null;
            lock (fileLevelRestoreVirtualDisks)
            {
                if (fileLevelRestoreVirtualDisks.ContainsKey(virtualDiskId))
                {
                    fileLevelRestoreVirtualDisk = fileLevelRestoreVirtualDisks[virtualDiskId];
                }
            }

            // Returns false for an unknown ID and when the disk's Skip returns false.
            return fileLevelRestoreVirtualDisk != null && fileLevelRestoreVirtualDisk.Skip();
        }

        /// <summary>
        /// With a null logger nothing is written at all, not even to the console. Otherwise the
        /// text is traced, with the exception when one is given, and in an interactive session it
        /// is also echoed to standard output.
        /// </summary>
        protected void Log(string text, string methodName, Exception ex = null)
        {
            if (logger == null)
            {
                return;
            }

            if (ex == null)
            {
                logger.Trace(methodName, text);
            }
            else
            {
                logger.Trace(methodName, text, ex);
            }

            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }
    }
}
