/*
 * Moves realm-level files between the repository and callers' streams or the temp folder. These
 * include partial interim and lifetime databases, VM and entity config files, the blacklist
 * database, the data verification resume and last-successful-backup info. Most methods follow one
 * pattern: get a relative path from SelectedRealmPathProvider, check or update the tracking file,
 * then call FetchFile, PutFile or SaveFile under ConfigurationProvider.DedupFileLockShortTimeout,
 * and re-wrap any other exception as StreamReadError or StreamWriteError with that path. The
 * blacklist methods share a single temp-folder copy named BLDB.altdb:
 * FetchOrCreateBlackListDatabase fills it by fetching or creating, and PutBlackListDatabase later
 * uploads it under an exclusive lock. New repository files are recorded in the tracking file only
 * after the write has returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.Deduplication.Data;

namespace Lannoto.Providers.Deduplication.Providers
{
    public partial class RepositoryProvider
    {
        /// <param name="entity">Provides the entity id or string</param>
        /// <param name="version">Version of the partial interim DB to retrieve</param>
        /// <param name="destination">Destination in which to stream the DB</param>
        /// <returns>MD5 checksum of the written data</returns>
        /// <exception cref="DedupException">.ErrorCode == (DedupProvider.Codes.FileNotFound | DedupProvider.Codes.StreamReadError)</exception>
        internal byte[] FetchPartialInterimDatabase(EntityIdentifier entity, DateTime version, Stream destination, Telemetry telemetry)
        {
            // The path is resolved before the try so that every catch below can attach it to the
            // exception it throws.
            var backupPackageRelativePath = SelectedRealmPathProvider.GetPartialInterimDbPath(entity, version);
            try
            {
                // Existence is decided by the tracking file, not by the file system: an entry that
                // is not tracked counts as missing even if a file sits at the path.
                var tracked = trackingFile.FindTrackedPartialInterimDb(entity, version);

                if (tracked == null)
                {
                    // This throw is inside the try and its code is not StreamReadError, so the
                    // general catch below wraps it: callers see StreamReadError with this
                    // FileNotFound exception as the inner exception.
                    throw new DedupException(DedupException.Codes.FileNotFound, backupPackageRelativePath);
                }

                // No file locker is passed here, so FetchFile runs with the short lock timeout
                // alone; the checksum it returns is passed straight back to the caller.
                return FetchFile(backupPackageRelativePath, destination, ConfigurationProvider.DedupFileLockShortTimeout, null, telemetry, true);
            }
            catch (DedupException e) when (e.ErrorCode == DedupException.Codes.StreamReadError)
            {
                // An existing StreamReadError is rethrown as-is, so it is not nested inside a
                // second exception with the same code.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, including the FileNotFound thrown above, becomes
                // StreamReadError carrying the original exception and the relative path.
                throw new DedupException(DedupException.Codes.StreamReadError, e, backupPackageRelativePath);
            }
        }

        /// <summary>
        /// Retrieves the lifetime DB
        /// </summary>
        /// <returns>MD5 checksum of the retrieved data</returns>
        /// <exception cref="DedupException">.ErrorCode = (
        /// DedupProvider.Codes.ItemAlreadyExists
        /// | DedupProvider.Codes.RealmNotSelected
        /// | DedupProvider.Codes.StreamReadError)</exception>
        public byte[] FetchTrackedLifetimeDatabase(string customerId, string clusterId, string vmId, Stream outStream,
            FileLocker lifetimeLocker, Telemetry telemetry = null)
        {
            // Unlike the partial interim fetch, this method does not look up the tracking file; it
            // relies on the lifetimeLocker the caller passes through to FetchFile.
            var backupPackageRelativePath = SelectedRealmPathProvider.GetLifetimeDbPath(customerId, clusterId, vmId);
            try
            {
                return FetchFile(backupPackageRelativePath, outStream,
                    deadline: ConfigurationProvider.DedupFileLockShortTimeout,
                    locker: lifetimeLocker,
                    encKey: null,
                    telemetry: telemetry);
            }
            catch (DedupException e) when (e.ErrorCode == DedupException.Codes.StreamReadError)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DedupException(DedupException.Codes.StreamReadError, e, backupPackageRelativePath);
            }
        }

        /// <summary>
        /// Places the lifetime DB into the Repo and returns the MD5 checksum.
        /// </summary>
        /// <returns>MD5 checksum of written data</returns>
        /// <exception cref="DedupException">.ErrorCode = (
        /// DedupProvider.Codes.RealmNotSelected
        /// | DedupProvider.Codes.StreamWriteError)</exception>
        public byte[] PutLifetimeDatabase(string customerId, string clusterId, string vmId, Stream source, bool createNew,
            FileLocker lifetimeLocker, byte[] previousVersionChecksum, Telemetry telemetry)
        {
            // createNew picks between two flows: an update requires an existing tracking entry,
            // while a create adds one after the write.
            var backupPackageRelativePath = SelectedRealmPathProvider.GetLifetimeDbPath(customerId, clusterId, vmId);
            try
            {
                // When updating (createNew false), the lifetime DB must already be tracked. The
                // FileNotTracked thrown here is not StreamWriteError, so the general catch
                // re-wraps it as StreamWriteError.
                if (!createNew)
                {
                    var locker = trackingFile.FindTrackedLifetimeDb(customerId, clusterId, vmId);

                    if (locker == null)
                    {
                        throw new DedupException(DedupException.Codes.FileNotTracked, lifetimeLocker.FilePath);
                    }
                }

                // The caller's locker and previousVersionChecksum go straight to PutFile; this
                // method adds no lock of its own.
                var rv = PutFile(backupPackageRelativePath, source, deadline: ConfigurationProvider.DedupFileLockShortTimeout
                    , locker: lifetimeLocker, previousVersionChecksum: previousVersionChecksum, encKey: null, telemetry: telemetry);

                // Tracking is added only after PutFile has returned. If the write throws, a new
                // lifetime DB is never recorded in the tracking file.
                if (createNew)
                {
                    trackingFile.TrackNewLifetimeDb(customerId, clusterId, vmId);
                }

                return rv;
            }
            catch (DedupException e) when (e.ErrorCode == DedupException.Codes.StreamWriteError)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DedupException(DedupException.Codes.StreamWriteError, e, backupPackageRelativePath);
            }
        }

        /// <summary>
        /// The lifetime DB of an entity; only VM entities have one here (their folder is the VM
        /// folder), any other entity type throws NotSupportedException.
        /// </summary>
        public byte[] FetchTrackedLifetimeDatabase(EntityIdentifier entity, Stream outStream, FileLocker lifetimeLocker,
            Telemetry telemetry)
        {
            // LifetimeVm runs outside any try, so for a non-VM entity the NotSupportedException
            // reaches the caller as-is rather than as a DedupException.
            var vm = LifetimeVm(entity);
            return FetchTrackedLifetimeDatabase(vm.CustomerId, vm.ClusterId, vm.VmId, outStream, lifetimeLocker, telemetry);
        }

        public byte[] PutLifetimeDatabase(EntityIdentifier entity, Stream source, bool createNew, FileLocker lifetimeLocker,
            byte[] previousVersionChecksum, Telemetry telemetry)
        {
            // Same conversion as the fetch overload: only a VirtualMachineIdentifier gets through,
            // and its three ids pick the lifetime DB path.
            var vm = LifetimeVm(entity);
            return PutLifetimeDatabase(vm.CustomerId, vm.ClusterId, vm.VmId, source, createNew, lifetimeLocker,
                previousVersionChecksum, telemetry);
        }

        /// <summary>
        /// Pattern matching handles null as well: a null entity fails the is test, and the message
        /// reads "Entity type: null".
        /// </summary>
        private static VirtualMachineIdentifier LifetimeVm(EntityIdentifier entity)
        {
            if (entity is VirtualMachineIdentifier vm)
            {
                return vm;
            }
            throw new NotSupportedException("Entity type: " + (entity == null ? "null" : entity.GetType().Name));
        }

        /// <returns>Checksum of the written file</returns>
        /// <exception cref="DedupException">.ErrorCode == (DedupProvider.Codes.FileNotFound | DedupProvider.Codes.StreamReadError)</exception>
        public byte[] FetchVmConfigFile(string customerId, string clusterId, string vmId, string cfgId, DateTime version,
            Stream destination, EncryptionKey encKey, Telemetry telemetry = null)
        {
            // A config file is addressed by customer, cluster, VM, cfgId and version; the tracking
            // lookup below uses the same five values.
            var backupPackageRelativePath = SelectedRealmPathProvider.GetVmConfigPath(customerId, clusterId, vmId, cfgId, version);
            try
            {
                var tracked = trackingFile.FindTrackedVmConfig(customerId, clusterId, vmId, cfgId, version);

                if (tracked == null)
                {
                    // As in the other fetches, this FileNotFound is caught by the general catch
                    // and reaches callers wrapped in StreamReadError.
                    throw new DedupException(DedupException.Codes.FileNotFound, backupPackageRelativePath);
                }

                // The caller's encryption key is passed to FetchFile, and realmFile is set to
                // true.
                return FetchFile(backupPackageRelativePath, destination, deadline: ConfigurationProvider.DedupFileLockShortTimeout
                    , encKey: encKey, telemetry: telemetry, realmFile: true);
            }
            catch (DedupException e) when (e.ErrorCode == DedupException.Codes.StreamReadError)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DedupException(DedupException.Codes.StreamReadError, e, backupPackageRelativePath);
            }
        }

        /// <returns>Checksum of the written file</returns>
        /// <exception cref="DedupException">.ErrorCode == (DedupProvider.Codes.FileNotFound | DedupProvider.Codes.StreamReadError)</exception>
        public byte[] FetchEntityConfigFile(EntityIdentifier entity, string cfgId, DateTime version, Stream destination, EncryptionKey encKey, Telemetry telemetry = null)
        {
            // The entity-based variant: the path comes from GetEntityConfigPath, and the tracking
            // lookup uses the entity overload of FindTrackedVmConfig.
            var backupPackageRelativePath = SelectedRealmPathProvider.GetEntityConfigPath(entity, cfgId, version);
            try
            {
                var tracked = trackingFile.FindTrackedVmConfig(entity, cfgId, version);

                if (tracked == null)
                {
                    throw new DedupException(DedupException.Codes.FileNotFound, backupPackageRelativePath);
                }

                // Same FetchFile call as FetchVmConfigFile: short timeout, the caller's key,
                // realmFile true.
                return FetchFile(backupPackageRelativePath, destination, deadline: ConfigurationProvider.DedupFileLockShortTimeout
                    , encKey: encKey, telemetry: telemetry, realmFile: true);
            }
            catch (DedupException e) when (e.ErrorCode == DedupException.Codes.StreamReadError)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DedupException(DedupException.Codes.StreamReadError, e, backupPackageRelativePath);
            }
        }

        /// <summary>
        /// Places a configuration file (Host, .vmx, .ini, ...) for a VM being backed up into the repo
        /// </summary>
        /// <exception cref="DedupException">.ErrorCode == DedupProvider.Codes.StreamWriteError</exception>
        public void PutVmConfigFile(string customerId, string clusterId, string vmId, string cfgId, DateTime version,
            Stream source, EncryptionKey encKey, Telemetry telemetry = null)
        {
            // Config versions are write-once: an existing tracking entry for the same five keys
            // rejects the put.
            var backupPackageRelativePath = SelectedRealmPathProvider.GetVmConfigPath(customerId, clusterId, vmId, cfgId, version);
            try
            {
                var tracked = trackingFile.FindTrackedVmConfig(customerId, clusterId, vmId, cfgId, version);

                if (tracked != null)
                {
                    // This InvalidOperationException is inside the try, so callers receive it
                    // wrapped in StreamWriteError.
                    throw new InvalidOperationException("VmConfig already exists");
                }

                // previousVersionChecksum is null because only a new, untracked file gets this
                // far.
                PutFile(backupPackageRelativePath, source,
                        deadline  : ConfigurationProvider.DedupFileLockShortTimeout, previousVersionChecksum: null, encKey: encKey, telemetry: telemetry, realmFile: true);

                // The tracking entry is written last, so a failed PutFile leaves this config
                // version untracked and a retry can write it again.
                trackingFile.TrackNewVmConfig(customerId, clusterId, vmId, cfgId, version);
            }
            catch (DedupException e) when (e.ErrorCode == DedupException.Codes.StreamWriteError)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DedupException(DedupException.Codes.StreamWriteError, e, backupPackageRelativePath);
            }
        }

        /// <summary>
        /// Saves config file (Host, ...) for a VM being backed up into the repo
        /// </summary>
        /// <exception cref="DedupException">.ErrorCode == DedupProvider.Codes.StreamWriteError</exception>
        public void SaveVmConfigFile(string customerId, string clusterId, string vmId, string cfgId, DateTime version, Stream source, byte[] sourceChecksum, Telemetry telemetry = null)
        {
            // Differs from PutVmConfigFile in calling SaveFile with the caller's sourceChecksum,
            // and in passing no encryption key.
            var backupPackageRelativePath = SelectedRealmPathProvider.GetVmConfigPath(customerId, clusterId, vmId, cfgId, version);
            try
            {
                var tracked = trackingFile.FindTrackedVmConfig(customerId, clusterId, vmId, cfgId, version);

                if (tracked != null)
                {
                    throw new InvalidOperationException("VmConfig already exists");
                }

                // previousVersionChecksum is null because the tracking check above guarantees the
                // file is new.
                SaveFile(backupPackageRelativePath, source, sourceChecksum, deadline: ConfigurationProvider.DedupFileLockShortTimeout
                    , previousVersionChecksum: null, telemetry: telemetry);

                // Tracked only after SaveFile returns; any failure before this line leaves nothing
                // recorded.
                trackingFile.TrackNewVmConfig(customerId, clusterId, vmId, cfgId, version);
            }
            catch (DedupException e) when (e.ErrorCode == DedupException.Codes.StreamWriteError)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DedupException(DedupException.Codes.StreamWriteError, e, backupPackageRelativePath);
            }
        }

        /// <summary>
        /// Saves config file for a Entity being backed up into the repo
        /// </summary>
        /// <exception cref="DedupException">.ErrorCode == DedupProvider.Codes.StreamWriteError</exception>
        public void SaveEntityConfigFile(EntityIdentifier entity, string cfgId, DateTime version, Stream source, byte[] sourceChecksum, Telemetry telemetry = null)
        {
            // The entity-keyed counterpart of SaveVmConfigFile: same duplicate check, SaveFile
            // call and order of tracking.
            var backupPackageRelativePath = SelectedRealmPathProvider.GetEntityConfigPath(entity, cfgId, version);
            try
            {
                var tracked = trackingFile.FindTrackedVmConfig(entity, cfgId, version);

                if (tracked != null)
                {
                    throw new InvalidOperationException("VmConfig already exists");
                }

                // The caller's sourceChecksum goes to SaveFile unchanged, and
                // previousVersionChecksum is null for a first write.
                SaveFile(backupPackageRelativePath, source, sourceChecksum, deadline: ConfigurationProvider.DedupFileLockShortTimeout, previousVersionChecksum: null, telemetry: telemetry);

                trackingFile.TrackNewVmConfig(entity, cfgId, version);
            }
            catch (DedupException e) when (e.ErrorCode == DedupException.Codes.StreamWriteError)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DedupException(DedupException.Codes.StreamWriteError, e, backupPackageRelativePath);
            }
        }

        /// <summary>
        /// Lists the config ids recorded in the tracking file for one entity and version.
        /// </summary>
        public List<string> GetAllConfigIds(EntityIdentifier entityPayload, DateTime version)
        {
            try
            {
                // ToList enumerates inside the try, so an exception raised by the call or during
                // enumeration is traced before it is rethrown.
                return trackingFile.GetAllConfigIds(entityPayload, version).ToList();
            }
            catch (Exception e)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to get all config ids for entity {entityPayload}", e);
                throw e;
            }
        }

        /// <summary>
        /// Uploads the temp-folder blacklist copy to the realm's blacklist path. The temp file is
        /// opened with FileMode.Open, so it must already exist; CreateBlackListDb or
        /// FetchBlackListDatabase produce it.
        /// </summary>
        private byte[] PutBlacklistDbNoChecksumCheck(FileLocker locker, Deadline deadline, byte[] previousChecksum, Telemetry telemetry)
        {
            var writtenFile = "";
            try
            {
                var dbFileName = "BLDB.altdb";
                var tmpFilePath = Paths.Combine(TempFolder, dbFileName);

                // writtenFile is declared before the try so the catch can report it; from this
                // line on it holds the realm path.
                writtenFile = SelectedRealmPathProvider.BlackListDbPath;

                // The temp copy is opened read-only with FileShare.Read and stays open only for
                // the length of the PutFile call.
                using (var bldbFileStream = new CompatibleFileStream(tmpFilePath, FileMode.Open
                    , FileAccess.Read, FileShare.Read, FileOp.FileAttrib.None, Logger))
                {
                    // The caller's locker and previousChecksum are passed through; the returned
                    // checksum becomes this method's result.
                    return PutFile(writtenFile, bldbFileStream,
                                deadline: deadline, locker: locker,
                                previousVersionChecksum: previousChecksum,
                                encKey: null,
                                telemetry: telemetry);
                }
            }
            catch (DedupException e) when (e.ErrorCode == DedupException.Codes.StreamWriteError)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DedupException(DedupException.Codes.StreamWriteError, e, writtenFile);
            }
        }

        /// <summary>
        /// Creates an empty blacklist DB in the temp folder, uploads it and records it in the
        /// tracking file, in that order. The caller must hold the tracking locker.
        /// </summary>
        private byte[] CreateBlackListDb(TrackingFile.Locker locker,
                                         FileLocker blackListlocker,
                                         Deadline deadline,
                                         Telemetry telemetry)
        {
            var dbFileName = "BLDB.altdb";

            // The database is disposed when this using block ends, before the upload, so
            // PutBlacklistDbNoChecksumCheck reads a closed, complete file.
            using (var blackListDatabase = new BlacklistDatabase(Paths.Combine(TempFolder, dbFileName), Logger))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Creating blacklist DB: {blackListDatabase.Path}");

                // FileMode.CreateNew fails if a BLDB.altdb is already in the temp folder, so this
                // method cannot overwrite an earlier copy.
                blackListDatabase.Open(FileMode.CreateNew);
            }

            // No previous checksum is passed because no earlier version is tracked.
            var checksum = PutBlacklistDbNoChecksumCheck(blackListlocker, deadline, null, telemetry);

            // Tracking comes after a successful upload, so a failed upload leaves the blacklist DB
            // untracked and the next OpenOrCreate takes the create path again.
            locker.TrackNewBlackListDb();
            return checksum;
        }

        /// <exception cref="DedupException"> .ErrorCode == (DedupProvider.Codes.StreamReadError | DedupProvider.Codes.FileNotFound)</exception>
        internal byte[] FetchOrCreateBlackListDatabase(FileMode fileMode, Telemetry telemetry = null)
        {
            // Only Open (the DB must exist) and OpenOrCreate (create it if missing) are supported;
            // any other mode is rejected before any lock is taken.
            if (fileMode != FileMode.Open
                && fileMode != FileMode.OpenOrCreate)
            {
                throw new ArgumentException("Unsupported file mode", nameof(fileMode));
            }

            var writtenFile = SelectedRealmPathProvider.BlackListDbPath;
            byte[] rv;

            // trackLocker stays null unless the create path is possible, and the finally block
            // disposes it only when it was set.
            TrackingFile.Locker trackLocker = null;
            try
            {
                // This first check is made without holding the tracking file lock.
                var isTracked = trackingFile.FindTrackedBlackListDb() != null;
                if (!isTracked
                    && fileMode == FileMode.OpenOrCreate)
                {
                    // If the DB looks untracked and creation is allowed, the tracking file is
                    // opened for read/write and reread, and then checked again. This picks up an
                    // entry another process may have added since the first check. The locker stays
                    // open until the finally block, so any create and TrackNewBlackListDb happen
                    // while it is held.
                    trackLocker = LockAndOpenTrackingFile(FileMode.Open, FileAccess.ReadWrite);
                    trackLocker.UpdateAndReadAll();
                    isTracked = trackingFile.FindTrackedBlackListDb() != null;
                }

                // This locker guards the realm blacklist path itself, separately from the tracking
                // file locker.
                using (var blackListlocker = CreateFileLocker(writtenFile, true))
                {
                    TimeSpan deadline = ConfigurationProvider.DedupFileLockShortTimeout;
                    // A shared-read lock is enough when the existing DB is only going to be read.
                    // The exclusive lock is taken only when the DB is untracked under
                    // OpenOrCreate, that is, when it may be created.
                    if (isTracked || fileMode == FileMode.Open)
                    {
                        blackListlocker.LockAllowSharedRead(deadline);
                    }
                    else
                    {
                        blackListlocker.LockExclusive(deadline);
                    }

                    // Existence on disk is checked after the lock is taken, so this result is
                    // compared with the tracking state under the same lock.
                    var fileExists = FileOp.Exists(writtenFile);

                    // With OpenOrCreate, tracking and disk must agree. Tracked with file present
                    // means fetch; untracked with file absent means create. Either mismatch throws
                    // GeneralError.
                    if (fileMode == FileMode.OpenOrCreate)
                    {
                        if ((isTracked && !fileExists)
                            || (!isTracked && fileExists))
                        {
                            Logger.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Blacklist DB not found: File is tracked: {isTracked}, File Exists: {fileExists}");

                            throw new DedupException(DedupException.Codes.GeneralError, writtenFile);
                        }
                    }
                    else if (!isTracked
                        || !fileExists)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(),
                                    $"Blacklist DB not found: File is tracked: {isTracked}, File Exists: {fileExists}");

                        // This method has no catch, so the GeneralError and FileNotFound above
                        // reach callers unwrapped.
                        throw new DedupException(DedupException.Codes.FileNotFound, writtenFile);
                    }

                    // Both branches leave the blacklist DB in the temp folder, where
                    // PutBlackListDatabase later expects to find it.
                    if (isTracked)
                    {
                        rv = FetchBlackListDatabase(blackListlocker, deadline, telemetry);
                    }
                    else
                    {
                        // Reached only when the DB is untracked under OpenOrCreate, which is the
                        // one case where trackLocker was assigned above, so CreateBlackListDb gets
                        // a non-null tracking locker.
                        rv = CreateBlackListDb(trackLocker, blackListlocker, deadline, telemetry);
                    }
                    blackListlocker.Unlock();
                }
            }
            finally
            {
                ((IDisposable)trackLocker)?.Dispose();
            }
            // rv is assigned on every path that does not throw, so this returns the fetch or
            // create checksum.
            return rv;
        }

        /// <exception cref="DedupException">.ErrorCode == DedupProvider.Codes.StreamReadError</exception>
        private byte[] FetchBlackListDatabase(FileLocker locker, Deadline deadline, Telemetry telemetry)
        {
            // Copies the realm blacklist DB into the temp folder under the caller's locker and
            // returns FetchFile's checksum.
            var dbFileName = "BLDB.altdb";
            var dbFile = Paths.Combine(TempFolder, dbFileName);
            string writtenFile = string.Empty;
            try
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Copying Blacklist DB to: {dbFile}");

                // FileMode.CreateNew makes the copy fail if a BLDB.altdb is already in the temp
                // folder; that failure is re-wrapped as StreamReadError by the catch below.
                using (var dest = new CompatibleFileStream(dbFile, FileMode.CreateNew // Overwrite=false
                    , FileAccess.Write, FileShare.None, FileOp.FileAttrib.Normal, Logger))
                {
                    // writtenFile is assigned only after the temp file has opened.
                    writtenFile = SelectedRealmPathProvider.BlackListDbPath;

                    // The locker passed in is the blacklist locker already held by
                    // FetchOrCreateBlackListDatabase, so FetchFile does not lock the path again.
                    return FetchFile(writtenFile,
                        dest,
                        deadline: deadline,
                        locker: locker  // Config file not compliant with tracking file
                        , encKey: null, telemetry: telemetry);
                }
            }
            catch (DedupException e) when (e.ErrorCode == DedupException.Codes.StreamReadError)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DedupException(DedupException.Codes.StreamReadError, e, writtenFile);
            }
            finally
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Got Blacklist DB to: { dbFile }");
            }
        }

        /// <summary>
        /// Streams the realm blacklist DB straight into the caller's stream under the caller's
        /// locker, without a tracking-file check and without a temp copy.
        /// </summary>
        internal byte[] FetchTrackedBlackListDatabase(Stream outStream, FileLocker blackListLocker, Telemetry telemetry)
        {
            var backupPackageRelativePath = SelectedRealmPathProvider.BlackListDbPath;
            try
            {
                return FetchFile(backupPackageRelativePath, outStream,
                    deadline: ConfigurationProvider.DedupFileLockShortTimeout,
                    locker: blackListLocker,
                    encKey: null,
                    telemetry: telemetry);
            }
            catch (DedupException e) when (e.ErrorCode == DedupException.Codes.StreamReadError)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DedupException(DedupException.Codes.StreamReadError, e, backupPackageRelativePath);
            }
        }

        /// <summary>
        /// Fetches a tracked custom file; the caller's locker is expected to hold the lock on its
        /// path.
        /// </summary>
        internal byte[] FetchTrackedCustomFile(Stores.RecordBased.IPayload payload, Stream outStream, FileLocker customFileLocker, Telemetry telemetry)
        {
            // The relative path comes from the payload itself, resolved against the selected realm
            // with the CustomFile category.
            var backupPackageRelativePath = payload.GetFilePath(SelectedRealmPathProvider, Categories.CustomFile);
            try
            {
                return FetchFile(backupPackageRelativePath, outStream,
                    deadline: ConfigurationProvider.DedupFileLockShortTimeout,
                    locker: customFileLocker,
                    encKey: null,
                    telemetry: telemetry);
            }
            catch (DedupException e) when (e.ErrorCode == DedupException.Codes.StreamReadError)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DedupException(DedupException.Codes.StreamReadError, e, backupPackageRelativePath);
            }
        }

        /// <summary>
        /// Changes the blacklist DB: under its exclusive lock, doWork updates the temp-folder copy
        /// (fetched beforehand by FetchOrCreateBlackListDatabase), which is then put back guarded
        /// by the checksum of the version read. Returns the new checksum.
        /// </summary>
        public byte[] PutBlackListDatabase(Action doWork, byte[] previousChecksum, Deadline deadline, Telemetry telemetry = null)
        {
            // The exclusive lock is taken before doWork runs, so no other holder of this locker
            // can read or write the realm blacklist DB while the temp copy is changed and
            // uploaded.
            using (var blackListLocker = CreateFileLocker(SelectedRealmPathProvider.BlackListDbPath, true))
            {
                blackListLocker.LockExclusive(deadline);
                // doWork is expected to change the temp-folder copy; it runs before the upload so
                // the upload includes its changes.
                doWork();
                // previousChecksum is the checksum the caller got when it fetched the DB, and it
                // is passed on to PutFile.
                var checksum = PutBlacklistDbNoChecksumCheck(blackListLocker, deadline, previousChecksum, telemetry);
                // Unlock is called explicitly only on success. If doWork or the upload throws, the
                // using block still disposes the locker and the exception propagates unwrapped.
                blackListLocker.Unlock();
                return checksum;
            }
        }

        public DataVerificationResume FetchDataVerificationResume()
        {
            // Returns null in three cases: the realm file is missing, deserialization yields null,
            // or any exception occurs (logged as a warning). Callers cannot tell these cases
            // apart.
            var serializer = new SafeJsonSerializer();
            try
            {
                var dataVerificationFilePath = SelectedRealmPathProvider.DataVerificationResumePath;
                if (FileOp.Exists(dataVerificationFilePath))
                {
                    var dbFileName = "DVR.tmp.altj";
                    var tmpFilePath = Paths.Combine(TempFolder, dbFileName);

                    // The realm file is first copied to a temp file, and deserialization reads
                    // that local copy rather than the repository file.
                    FileOp.SafeCopy(dataVerificationFilePath, tmpFilePath, true, true);
                    var dvr = serializer.DeserializeFromDiskSafe<DataVerificationResume>(tmpFilePath);
                    if (dvr == null)
                    {
                        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"No data verification resume for realm {SelectedRealmId} found");
                    }
                    else
                    {
                        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), dvr, $"Fetched data verification resume for realm {SelectedRealmId}:");
                    }
                    return dvr;
                }
                else
                {
                    this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Data verification resume for realm {SelectedRealmId} does not exist: {dataVerificationFilePath}");
                }
                // Reached only when the realm file does not exist; the branch above has already
                // returned.
                return null;
            }
            catch (Exception e)
            {
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(),
                    $"Unable to get Data Verification Resume file for realm {SelectedRealmId}", e);
                return null;
            }
        }

        /// <summary>
        /// A null obj deletes the realm's resume file; any other value replaces it. Failures are
        /// logged as warnings and never thrown.
        /// </summary>
        public void PutDataVerificationResume(DataVerificationResume obj)
        {
            var serializer = new SafeJsonSerializer();
            try
            {
                var dataVerificationFilePath = SelectedRealmPathProvider.DataVerificationResumePath;

                if (obj == null)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Removing data verification resume for realm {SelectedRealmId}");

                    if (FileOp.Exists(dataVerificationFilePath))
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"File {dataVerificationFilePath} Exists. Removing");
                        FileOp.SafeDelete(dataVerificationFilePath);
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"File {dataVerificationFilePath} Removed");
                    }
                }
                else
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), obj,
                        $"Putting data verification resume for realm {SelectedRealmId}:");

                    var dbFileName = "DVR.tmp.altj";
                    var tmpFilePath = Paths.Combine(TempFolder, dbFileName);

                    // Any earlier temp file is deleted first, so the serializer writes into a
                    // fresh file.
                    if (FileOp.Exists(tmpFilePath))
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Removing temp data verification resume: {tmpFilePath}");

                        FileOp.SafeDelete(tmpFilePath, true);
                    }

                    Logger.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Saving to: {tmpFilePath}");

                    // Serializing to the temp folder first means the realm file is changed only by
                    // the copy below, after serialization has finished.
                    serializer.SerializeToDiskSafe(obj, tmpFilePath);
                    Logger.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Moving to: {dataVerificationFilePath}");
                    // The temp file is copied over the realm path rather than moved, so the temp
                    // copy is left in the temp folder.
                    FileOp.SafeCopy(tmpFilePath, dataVerificationFilePath, true, true);
                }
                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Data Verification updated: {dataVerificationFilePath}");
            }
            catch (Exception e)
            {
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Unable to put Data Verification Resume file for realm {SelectedRealmId}", e);
            }
        }

        public LastSuccessfulBackupInfo FetchLastSuccessfulBackupInfo(EntityIdentifier entity)
        {
            // Unlike the data verification resume, this info is read directly from the realm path
            // with no temp copy and no catch, so read or deserialize errors reach the caller.
            var backupPackageRelativePath = SelectedRealmPathProvider.GetLastSuccessfulBackupInfoPath(entity);

            if (Lannoto.Base.IO.FileOp.Exists(backupPackageRelativePath))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Fetching: {backupPackageRelativePath}");

                SafeJsonSerializer serializer = new SafeJsonSerializer();
                var info = serializer.DeserializeFromDiskSafe<LastSuccessfulBackupInfo>(backupPackageRelativePath);

                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Fetched");
                return info;
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(),
                        $"Last successful backup info not found: {backupPackageRelativePath}");
            // A missing file is not an error: callers get null.
            return null;
        }

        public void PutLastSuccessfulBackupInfo(EntityIdentifier entity, LastSuccessfulBackupInfo info)
        {
            // Null is rejected up front; removing this info is done through
            // DeleteLastSuccessfulBackupInfo instead.
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }
            var backupPackageRelativePath = SelectedRealmPathProvider.GetLastSuccessfulBackupInfoPath(entity);

            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Putting: {backupPackageRelativePath}");

            SafeJsonSerializer serializer = new SafeJsonSerializer();
            // Serialized directly onto the realm path with no temp file in between.
            serializer.SerializeToDiskSafe(info, backupPackageRelativePath);

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Put ready");
        }

        public void DeleteLastSuccessfulBackupInfo(EntityIdentifier entity)
        {
            var backupPackageRelativePath = SelectedRealmPathProvider.GetLastSuccessfulBackupInfoPath(entity);

            Logger.Trace(this, MethodBase.GetCurrentMethod(),
                        $"Deleting: {backupPackageRelativePath}");

            // Deleting a missing file is skipped and only traced, so calling this twice is
            // harmless.
            if (Lannoto.Base.IO.FileOp.Exists(backupPackageRelativePath))
            {
                // The timeout argument is one minute in milliseconds:
                // TimeSpan.FromMinutes(1).TotalMilliseconds is 60000.0, cast to 60000.
                FileOp.SafeDeleteEx(backupPackageRelativePath, (int)TimeSpan.FromMinutes(1).TotalMilliseconds);

                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                             $"File Deleted");
            }
            else
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                            $"File does not exist. Delete Skipped");
            }
        }

        /// <summary>
        /// Takes an exclusive lock on the realm's retention-cleanup marker path and hands the held
        /// locker to the caller, who owns releasing it.
        /// </summary>
        public ILocked LockExclusiveForRetentionCleanup()
        {
            var locker = CreateFileLocker(SelectedRealmPathProvider.RetentionCleanupExclusiveFilePath, true);
            // LockExclusive is called with a literal 1, unlike the other locks here, which use the
            // configured short timeout or a caller's deadline.
            locker.LockExclusive(1);
            return locker;
        }

    }
}
