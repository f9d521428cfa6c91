/*
 * Locates, creates and repairs the realms kept under one backup location's root folder.
 * SelectRealm hashes a realm selector, opens or creates the matching hash file in a retry loop
 * bounded by the deadline, and on success returns the realm's GUID. CreateNewRealm and
 * OnRealmOpened lay out each realm's folder, details copy, tracking file and hash marker. Trigger
 * files named LannotoStartFromScratch.dat, at root, realm or entity level, make
 * CheckStartFromScratch throw ResetException. Repair then takes a lock file, re-checks the
 * condition and moves the affected files into a time-stamped folder under LannotoTrash. The
 * enumeration methods read each realm's details copy and sum tracked sizes through stores from the
 * factory.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.IO;
using Lannoto.Common.Core.Collections;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Contracts.Factories;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Lannoto.Common.Utils.Serialization;

namespace Lannoto.Store.Foundation.Providers
{
    /// <summary>
    /// Every path comes from one RootPathProvider built in the constructor, so the realm, repair
    /// and enumeration code all address the same folder tree for this location and target type.
    /// </summary>
    public class RootProvider : IRealmSelectionProvider, IStoreStartFromScratchProvider, IRealmEnumeratorProvider
    {
        /// <summary>
        /// Gives the root, realm-folder, lock-file and hash-file paths that every method here uses;
        /// it is built once from the location and the primary-backup flag.
        /// </summary>
        private readonly RootPathProvider RootPathProvider;
        private readonly IConfigurationProvider configurationProvider;
        private readonly IStoreFactory storeFactory;
        private readonly FolderBackupLocation backupLocation;
        /// <summary>
        /// Kept with backupLocation so that Repair and GetTrackedSize can ask the factory for
        /// stores of the same location and primary or secondary kind.
        /// </summary>
        private readonly BackupTargetTypes backupTargetType;

        public RootProvider(IStoreFactory storeFactory, IConfigurationProvider configProvider, FolderBackupLocation backupLocation, BackupTargetTypes backupTargetType)
        {
            RootPathProvider = new RootPathProvider(backupLocation, backupTargetType.IsPrimaryBackup());
            configurationProvider = configProvider;
            this.storeFactory = storeFactory;
            this.backupLocation = backupLocation;
            this.backupTargetType = backupTargetType;
        }

        #region IRealmSelectionProvider

        /// <summary>
        /// Resolves a selector to its realm GUID, creating the realm if canCreateRealm allows. Each
        /// pass of the loop either opens the hash file or creates the realm. A missing folder, a
        /// missing file, a sharing violation or an existing file leads to another pass, until
        /// details are read or the deadline turns a retry into a rethrow. Any other failure is
        /// logged and rethrown at once.
        /// </summary>
        public Guid SelectRealm(RealmSelector realmSelector, bool canCreateRealm, Deadline deadline)
        {
            // The selector hash names the hash file, and OnRealmOpened later compares it with the
            // hash stored inside that file.
            var realmHash = realmSelector.GetRealmSelectorHash();
            var realmHashPath = RootPathProvider.GetRealmHashPath(realmHash);

            Tracer.Info("realmSelector", realmSelector, this, methodName: nameof(SelectRealm));

            RealmDetails realmDetails = null;

            int attemptNumber = 0;
            bool previouslyNotFound = false;
            // Loops until realmDetails is set. Typical first-time trace: the open fails because
            // the directory is missing, the directory is created, the open then fails because the
            // file is missing, and the next pass creates the realm.
            do
            {
                attemptNumber++;

                try
                {
                    // Captured before the flag is reset, so OnRealmOpened still learns that this
                    // pass created the realm.
                    var newRealmCreated = previouslyNotFound;
                    if (previouslyNotFound)
                    {
                        Tracer.Info($"Creating: {realmHashPath} (attempt {attemptNumber})", this, methodName: nameof(SelectRealm));
                        previouslyNotFound = false;
                        // The flag is cleared before the call. If CreateNew finds that another
                        // process won the race and the file now exists, the next pass opens that
                        // realm and does not try to create it again.
                        realmDetails = CreateNewRealm(realmHashPath, realmSelector, realmHash);
                    }
                    else
                    {
                        Tracer.Info($"Opening: {realmHashPath} (attempt {attemptNumber})", this, methodName: nameof(SelectRealm));
                        // Read access with FileShare.Read, so while CreateNewRealm holds the file
                        // with FileShare.None this open fails and goes to the sharing-violation
                        // retry.
                        using (var realmHashStream = new FileStream(realmHashPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            realmDetails = realmHashStream.DeserializeFromStream<RealmDetails>();
                        }
                    }

                    // Runs on both paths. A null result or a hash mismatch throws here and ends
                    // the loop through the general catch.
                    OnRealmOpened(realmHash, newRealmCreated, realmDetails);
                }
                catch (DirectoryNotFoundException directoryException)
                {
                    Tracer.Info("Directory not found: " + directoryException.Message, this, methodName: nameof(SelectRealm));
                    // The deadline is checked only after a failure, so the open and create calls
                    // themselves are not bounded by it.
                    if (deadline.Expired)
                    {
                        throw;
                    }

                    if (canCreateRealm)
                    {
                        try
                        {
                            var dir = Path.GetDirectoryName(realmHashPath);
                            Tracer.Info("Creating directory: " + dir, this, methodName: nameof(SelectRealm));
                            // After the folder is made, nothing is set. The next pass opens again,
                            // meets FileNotFoundException and only then creates the realm.
                            Directory.CreateDirectory(dir);
                        }
                        catch
                        {
                            Tracer.Fatal("Failed to create directory", directoryException, this, methodName: nameof(SelectRealm));
                            throw;
                        }

                    }
                    else
                    {
                        throw;
                    }
                }
                catch (FileNotFoundException fileNotFoundException)
                {
                    Tracer.Info("File not found: " + fileNotFoundException.Message, this, methodName: nameof(SelectRealm));
                    if (deadline.Expired)
                    {
                        throw;
                    }

                    // Without permission to create, a missing hash file means the realm does not
                    // exist, and the caller gets the exception.
                    if (canCreateRealm)
                    {
                        // Don't create it inside a using because then the file will be closed before we create root.dat, and then - poof - its contents get lost
                        previouslyNotFound = true;
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Access denial is never retried, even when the deadline has time left.
                    Tracer.Fatal("Access is denied: ", ex, this, methodName: nameof(SelectRealm));
                    throw;
                }
                catch (IOException ex) when ((uint)Marshal.GetHRForException(ex) == 0x80070020 ||  // ERROR_SHARING_VIOLATION 0x80070020
                                             (uint)Marshal.GetHRForException(ex) == 0x0000000B)
                {
                    // ERROR_SHARING_VIOLATION - lock file(s) were locked
                    Tracer.Info("Sharing violation: " + ex.Message, this, methodName: nameof(SelectRealm));
                    // This filter accepts the two HRESULT codes listed in its condition. Lock
                    // contention is expected to clear, so it is retried until the deadline
                    // expires.
                    if (deadline.Expired)
                    {
                        throw;
                    }

                    // A fixed half-second pause between attempts while another process holds the
                    // file.
                    Thread.Sleep(500);
                }
                catch (IOException ex) when ((uint)Marshal.GetHRForException(ex) == 0x80070050 ||  // ERROR_FILE_EXISTS 0x80070050
                                             (uint)Marshal.GetHRForException(ex) == 0x00000011)
                {
                    // File already exists
                    Tracer.Info("File already exists: " + ex.Message, this, methodName: nameof(SelectRealm));
                    // Reached when CreateNew finds the hash file already present. With no pause,
                    // the next pass opens the file that now exists.
                    if (deadline.Expired)
                    {
                        throw;
                    }
                }
                catch (IOException ex)
                {
                    // The HRESULT is printed as eight hex digits, so an unexpected I/O code can be
                    // matched against the filters above.
                    var hr = (uint)Marshal.GetHRForException(ex);
                    Tracer.Fatal($"Failed to open (HRESULT=0x{hr:X8})", ex, this, methodName: nameof(SelectRealm));
                    throw;
                }
                catch (Exception ex)
                {
                    Tracer.Fatal("Failed to open", ex, this, methodName: nameof(SelectRealm));
                    throw;
                }
            } while (realmDetails == null);

            // A realm is never returned with an empty ID. A file that deserializes to Guid.Empty
            // is rejected rather than used.
            var realmId = realmDetails.RealmId;
            if (realmId == Guid.Empty)
            {
                throw new InvalidOperationException("Realm ID is empty");
            }

            Tracer.Info("Realm ID: " + realmId, this, methodName: nameof(SelectRealm));
            return realmId;
        }

        #region Helpers

        /// <summary>
        /// Checks and restores realm files on an existing realm. For a new realm, CreateNewRealm
        /// has already written every piece, so only the null check runs. An existing realm may have
        /// been left part-built by a crash during creation; each missing tracking file, details
        /// copy or hash marker is recreated here.
        /// </summary>
        private void OnRealmOpened(byte[] realmHash, bool newRealmCreated, RealmDetails realmDetails)
        {
            if (realmDetails == null)
            {
                throw new InvalidOperationException("Realm details is null");
            }

            if (!newRealmCreated)
            {
                // Compares the hash recomputed from the selector with the one derived from the
                // stored details. A different value means the file does not belong to this
                // selector, and the realm is not opened.
                if (!ByteArray.EqualityComparer.Equals(realmHash, realmDetails.GetRealmSelectorHash()))
                {
                    Tracer.Info("Realm identifier hash: " + realmHash.ToHexString(), this, methodName: nameof(OnRealmOpened));
                    Tracer.Info("Realm details hash:    " + realmDetails.GetRealmSelectorHash().ToHexString(), this, methodName: nameof(OnRealmOpened));
                    throw new InvalidOperationException("Realm hash mismatch");
                }

                // Runs before any file is recreated, so a realm or root marked for start from
                // scratch throws ResetException with no further changes.
                CheckStartFromScratch(realmDetails.RealmId, null);

                // The realm's own folder paths (tracking, details, locks) are keyed by its GUID,
                // not by the selector hash.
                var realmFolderPaths = RootPathProvider.GetRealmPathProvider(realmDetails.RealmId);

                // Ensure the tracking file exists
                if (!File.Exists(realmFolderPaths.TrackingFilePath))
                {
                    Tracer.Info("Tracking file: " + realmFolderPaths.TrackingFilePath, this, methodName: nameof(OnRealmOpened));
                    // We bypass IDatbase because it is not available yet and is also dependent on ThinDb
                    var tf = new TrackingFile(realmFolderPaths.TrackingFilePath, realmFolderPaths.FileLockerPathProvider, configurationProvider.FileLockLongTimeout);
                    // Opening with FileMode.OpenOrCreate under the tracking lock creates an empty
                    // tracking file; the lock is released immediately afterwards.
                    using (var locker = tf.LockAndOpen(FileMode.OpenOrCreate, FileAccess.ReadWrite))
                    {
                        // Releases the tracking lock straight away; only the existence of the file
                        // matters here.
                        locker.Release();
                    }
                }

                // Always create a copy of realm details as this is not atomic with creating the realm hash file
                var realmDetailsPath = realmFolderPaths.RealmDetailsPath;
                // A failure to write the copy is logged and ignored, because the hash file at the
                // root already holds the details the realm needs to open.
                if (!File.Exists(realmDetailsPath))
                {
                    try
                    {
                        CreateRealmDetails(realmDetailsPath, realmDetails);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warn("Failed to create " + realmDetailsPath, ex, this, methodName: nameof(OnRealmOpened));
                    }
                }

                // Always create a quick copy of the realm hash details, as this is not atomic with creating the realm hash file
                var realmHashDetailsPath = realmFolderPaths.GetRealmHashDetailsPath(realmHash);
                // The marker is an empty file; its name carries the hash, which RepairDeleteRealm
                // reads back to find the root hash file.
                if (!File.Exists(realmHashDetailsPath))
                {
                    try
                    {
                        File.WriteAllText(realmHashDetailsPath, string.Empty);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warn("Failed to create " + realmHashDetailsPath, ex, this, methodName: nameof(OnRealmOpened));
                    }
                }
            }
        }

        /// <summary>
        /// Writes with FileMode.Create, replacing any file at the path. CreateNewRealm and
        /// OnRealmOpened share this helper.
        /// </summary>
        private void CreateRealmDetails(string realmDetailsPath, RealmDetails realmDetails)
        {
            Tracer.Info("Creating " + realmDetailsPath, this, methodName: nameof(CreateRealmDetails));
            realmDetails.SerializeToFile(realmDetailsPath, FileMode.Create);
        }

        /// <summary>
        /// Builds a new realm while holding the root hash file open with CreateNew and
        /// FileShare.None. Only one process can create the file, and other openers fail until this
        /// method returns. The steps run in order: hash file content, realm folder, details copy,
        /// empty tracking file, hash marker. If a crash stops them midway, the hash file already
        /// holds the details, and OnRealmOpened fills in whatever is missing on the next open.
        /// </summary>
        private RealmDetails CreateNewRealm(string realmHashPath, RealmSelector realmSelector, byte[] realmHash)
        {
            Tracer.Info("Creating: " + realmHashPath, this, methodName: nameof(CreateNewRealm));
            // Lock the realm selector hash first - it is the most exclusive lock
            using (var realmHashStream = new FileStream(realmHashPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // A fresh GUID makes the realm folder unique even when two selectors are created
                // together.
                var realmDetails = new RealmDetails(Guid.NewGuid(), realmSelector);

                Tracer.Info("Creating realm: " + realmDetails.RealmId, this, methodName: nameof(CreateNewRealm));

                realmDetails.SerializeToStream(realmHashStream);
                // Flushed before the realm folder exists, so the hash file on disk holds the realm
                // ID that the later steps use.
                realmHashStream.Flush();

                var realmFolder = RootPathProvider.GetRealmFolder(realmDetails.RealmId);
                Tracer.Info("Creating realm folder " + realmFolder, this, methodName: nameof(CreateNewRealm));
                // The realm folder must exist before the details copy and tracking file can be
                // written inside it.
                Directory.CreateDirectory(realmFolder);

                var realmFolderPaths = RootPathProvider.GetRealmPathProvider(realmDetails.RealmId);
                var realmDetailsPath = realmFolderPaths.RealmDetailsPath;
                CreateRealmDetails(realmDetailsPath, realmDetails);

                // NOTE: We lock tracking before creating any files that potentially could contain user data - don't
                //       want the possibility that the realm is incomplete due to a crash

                // Create an empty tracking file - ensures that the overall realm tracking size is 0
                Tracer.Info("Creating " + realmFolderPaths.TrackingFilePath, this, methodName: nameof(CreateNewRealm));
                // We bypass IDatbase because it is not available yet and is also dependent on ThinDb
                var tf = new TrackingFile(realmFolderPaths.TrackingFilePath, realmFolderPaths.FileLockerPathProvider, configurationProvider.FileLockLongTimeout);
                // CreateNew fails if a tracking file already exists for this fresh GUID. The lock
                // is released as soon as the empty file is made.
                using (var locker = tf.LockAndOpen(FileMode.CreateNew, FileAccess.ReadWrite))
                {
                    locker.Release();
                }

                // Always create a quick copy of realm details, as root.dat can be backed up and upgraded acorss versions
                var realmHashDetailsPath = realmFolderPaths.GetRealmHashDetailsPath(realmHash);
                Tracer.Info("Creating " + realmHashDetailsPath, this, methodName: nameof(CreateNewRealm));
                // An empty file; only its name, built from the hash, carries information.
                File.WriteAllText(realmHashDetailsPath, string.Empty);

                Tracer.Info("Creation successful", this, methodName: nameof(CreateNewRealm));

                // The stream closes only after every realm file is in place. Until then, other
                // processes keep meeting sharing violations and retrying.
                realmHashStream.Close();
                return realmDetails;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Looks for trigger files from the widest level to the narrowest: the root, then the
        /// realm, then the entity. The first one found throws ResetException with matching detail.
        /// An empty realmId checks only the root, and an entity with an empty realm is rejected.
        /// Returns normally when no trigger exists.
        /// </summary>
        public void CheckStartFromScratch(Guid realmId, EntityIdentifier entity)
        {
            if (entity != null && realmId == Guid.Empty)
            {
                throw new ArgumentException("Realm is required", nameof(realmId));
            }

            // Root trigger: throws a reset that covers the whole root whatever realm or entity was
            // passed.
            var str = Path.Combine(RootPathProvider.RootPath, "LannotoStartFromScratch.dat");
            if (File.Exists(str))
            {
                Tracer.Info("Triggering start from scratch due to: " + str, this, methodName: nameof(CheckStartFromScratch));
                throw new ResetException(ResetCorruptionDetail.CreateDeleteRootDetail(RestBackupTriggerType.User));
            }

            // Guid.Empty skips the realm and entity checks, as OnRealmOpened needs during realm
            // selection.
            if (realmId != Guid.Empty)
            {
                var realmFolderPath = RootPathProvider.GetRealmPathProvider(realmId);
                string f = Path.Combine(realmFolderPath.RealmBasePath, "LannotoStartFromScratch.dat");
                if (File.Exists(f))
                {
                    Tracer.Warn("Triggering start from scratch due to: " + f, this, methodName: nameof(CheckStartFromScratch));
                    throw new ResetException(ResetCorruptionDetail.CreateDeleteRealmDetail(realmId, RestBackupTriggerType.User));
                }

                // The entity trigger sits inside the entity folder that the realm's path provider
                // gives for it.
                if (entity != null)
                {
                    var efp = Path.Combine(realmFolderPath.GetEntityFolder(entity), "LannotoStartFromScratch.dat");
                    if (File.Exists(efp))
                    {
                        Tracer.Warn("Triggering start from scratch due to: " + efp, this, methodName: nameof(CheckStartFromScratch));
                        throw new ResetException(ResetCorruptionDetail.CreateDeleteEntityDetail(realmId, entity, RestBackupTriggerType.User));
                    }
                }
            }
        }

        /// <summary>
        /// Handles a reset once it is confirmed. Under an exclusive repair lock, it first checks
        /// whether the reported condition still applies and returns 0 if it does not. If a
        /// different reset condition now applies, it also returns 0. Only a ResetException equal to
        /// details reaches the switch that archives files. Root and realm repairs return -1, entity
        /// repairs 0; a null details returns 0 at once.
        /// </summary>
        public long Repair(Guid jobId, ResetCorruptionDetail details, string tempFolder, CancellationToken cancellationToken)
        {
            // Stays -1 unless a branch below sets it; RootInvalid and RealmTrackingFailure return
            // it unchanged.
            long sizeFreed = -1L;
            if (details == null)
            {
                Tracer.Info("No repair details", this, methodName: nameof(Repair));
                sizeFreed = 0L;

                return sizeFreed;
            }

            Tracer.Info("Repairing", details, this, methodName: nameof(Repair));
            var entity = details.Entity;
            var realmId = details.RealmId;
            // The lock file is created if missing and serialises repairs on this root across
            // processes, waiting up to the long lock timeout.
            using (var locker = new FileLocker(RootPathProvider.RepairLockFilePath, create: true))
            {
                locker.LockExclusive(configurationProvider.FileLockLongTimeout, FileAccess.ReadWrite);

                IStore store = null;
                try
                {
                    // A health-check trigger is confirmed by running the store's check again, not
                    // by looking for trigger files. The check must throw a matching ResetException
                    // to reach the repair.
                    if (details.TriggerType == RestBackupTriggerType.HealthCheck)
                    {
                        if (realmId == Guid.Empty)
                        {
                            throw new ArgumentException("Realm is required", nameof(realmId));
                        }

                        store = storeFactory.GetStore(backupLocation, backupTargetType.IsPrimaryBackup(), realmId);
                        store.SetCancellationToken(cancellationToken);
                        Tracer.Info("Running health check to confirm SFS still applies.", this, methodName: nameof(Repair));

                        // Only the two tracking-failure reasons run a check. Any other reason
                        // under HealthCheck goes straight to the InvalidOperationException below.
                        if (details.Reason == ResetBackupReason.EntityTrackingFailure)
                        {
                            store.CheckEntityHealth(entity);
                        }
                        if (details.Reason == ResetBackupReason.RealmTrackingFailure)
                        {
                            store.CheckRealmHealth();
                        }

                        // Reached when the check finished without ResetException, so a
                        // health-check repair never goes ahead unless the failure reappears.
                        throw new InvalidOperationException($"Trigger type: {details.TriggerType} with reason {details.Reason}.");
                    }

                    Tracer.Info("Checking if start from scratch still applies", this, methodName: nameof(Repair));
                    // For user triggers, a ResetException here means the trigger file is still
                    // present. Returning normally means it was removed, and nothing is archived.
                    CheckStartFromScratch(realmId, entity);
                    Tracer.Info("Start from scratch no longer applies", this, methodName: nameof(Repair));

                    return 0;
                }
                catch (ResetException resetEx)
                {
                    // Equality is as ResetCorruptionDetail defines it. On a match the exception is
                    // absorbed and control falls through to the switch, after the finally has
                    // released the store.
                    if (!Equals(resetEx.Detail, details))
                    {
                        Tracer.Warn("Different start from scratch conditions apply", resetEx.Detail, this, methodName: nameof(Repair));
                        sizeFreed = 0;
                        return sizeFreed;
                    }
                }
                finally
                {
                    // Releases the health-check store on every exit: normal return, absorbed reset
                    // or rethrown exception.
                    if (store != null)
                    {
                        storeFactory.Release(store);
                        store = null;
                    }
                }

                // We still have a corruption condition
                switch (details.Reason)
                {
                    // Reasons map one-to-one to archive actions. The trigger type only decided how
                    // the condition was confirmed above.
                    case ResetBackupReason.RootInvalid:
                        RepairDeleteRoot();
                        break;
                    case ResetBackupReason.RealmTrackingFailure:
                        // This is an example of a health check failure which specifically impacts realm tracking
                        // but not upload correctness and not realm/entity integrity.
                        RepairDeleteRealm(details);
                        break;
                    case ResetBackupReason.EntityTrackingFailure:
                        RepairDeleteEntity(details);
                        // Entity repair returns 0 rather than keeping the -1 of the root and realm
                        // cases.
                        sizeFreed = 0L;
                        break;
                    default:
                        // Any reason without an archive action throws, after the finally has
                        // released the store and while the repair lock is still held.
                        throw new NotSupportedException("Unsupported repair: " + details);
                }
            }

            return sizeFreed;
        }

        /// <summary>
        /// Moves every root hash file and realm folder into a fresh archive folder, then deletes
        /// the root trigger so the next realm selection starts from an empty root.
        /// </summary>
        private void RepairDeleteRoot()
        {
            var archive = GetUniqueArchiveFolder();
            Tracer.Info("Archiving existing files to '" + archive + "' from '" + RootPathProvider.RootPath + "'", this, methodName: nameof(RepairDeleteRoot));

            // Matches files named H plus 32 hex digits with the .altj extension, placed directly
            // after a backslash, so only root hash files are moved.
            var fileRegex = new Regex(@"\\H[0-9A-Fa-f]{32}\.altj$");
            var rootFiles = Directory.EnumerateFiles(RootPathProvider.RootPath).Where(@file => fileRegex.Match(@file).Success);
            var folderRegex = RootPathProvider.RealmRegex;
            // RealmRegex decides which subfolders count as realms; any other folder, such as the
            // trash folder, stays where it is.
            var realmDirectories = Directory.GetDirectories(RootPathProvider.RootPath).Where(dir => folderRegex.Match(dir).Success);

            foreach (var filesAndFolder in rootFiles.Concat(realmDirectories))
            {
                // The destination keeps each entry's path relative to the root, so an archived
                // root can be compared with a live one.
                var dest = Path.Combine(archive, filesAndFolder.MakeRelative(RootPathProvider.RootPath));
                var destDir = Path.GetDirectoryName(dest);
                // A file needs its destination folder created first. Directory.Move then moves
                // both files and folders, so one call serves both kinds.
                if (File.GetAttributes(filesAndFolder) != FileAttributes.Directory)
                {
                    if (!Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }
                }

                Tracer.Info("Moving '" + filesAndFolder + "' to '" + dest + "'", this, methodName: nameof(RepairDeleteRoot));
                Directory.Move(filesAndFolder, dest);
            }

            // Removes any trigger copy at the archive root, so the archive cannot carry a
            // start-from-scratch marker.
            File.Delete(Path.Combine(archive, "LannotoStartFromScratch.dat"));
            var trigger = Path.Combine(RootPathProvider.RootPath, "LannotoStartFromScratch.dat");
            Tracer.Info("Deleting start from scratch trigger file: " + trigger, this, methodName: nameof(RepairDeleteRoot));
            // Deleted last, after the move has succeeded; if a move throws, the trigger stays and
            // the reset comes up again.
            File.Delete(trigger);
        }

        /// <summary>
        /// Removes the realm's root hash file first, so the selector can no longer open it. It then
        /// moves the realm folder to the archive and deletes the trigger in the archived copy. The
        /// hash file is found from the hash marker's name. If that fails, every root hash file is
        /// read and compared by realm ID.
        /// </summary>
        private void RepairDeleteRealm(ResetCorruptionDetail detail)
        {
            if (detail.RealmId == Guid.Empty)
            {
                throw new ArgumentException("Realm ID is required");
            }

            Tracer.Info("Archiving realm " + detail.RealmId, this, methodName: nameof(RepairDeleteRealm));

            var archive = GetUniqueArchiveFolder();
            var realmFolder = RootPathProvider.GetRealmFolder(detail.RealmId);

            // NOTE: We have to remove the realm hash first because opening it is the most exclusive operation
            var failedToRemoveHash = false;

            try
            {
                // Takes H plus 32 hex digits out of the marker file name and adds .altj to rebuild
                // the root hash file name.
                var fileRegex = new Regex(@"H[0-9A-Fa-f]{32}");

                // Optimization: first check by looking at the existing file system for
                // <hash>.details.dat which has the hash in the filename
                var filesByHash = Directory.EnumerateFiles(realmFolder, "H*.details.dat")
                    .Select(file => fileRegex.Match(file))
                    .Where(match => match.Success);

                // Hash is forced to a single item
                var singleDetailsFilemByHash = filesByHash.Single();

                // Single throws when there are no markers or more than one; either case leaves the
                // hash unknown and moves to the full scan.
                var hashFile = Path.Combine(RootPathProvider.RootPath, singleDetailsFilemByHash.Value + ".altj");
                Tracer.Info("Deleting " + hashFile, this, methodName: nameof(RepairDeleteRealm));
                File.Delete(hashFile);
            }
            catch (Exception ex)
            {
                Tracer.Warn("Could not delete realm hash file", ex, this, methodName: nameof(RepairDeleteRealm));
                // Any failure here, including a missing realm folder, sets the flag for the full
                // scan below.
                failedToRemoveHash = true;
            }

            // If we could not find the realm hash from the details, we lack the hash to search against the
            // details but could still identify it on full scan (expensive esp. with lots of realms and an
            // edge case in failure). Don't optimize the common case (see above) because this is an
            // unlikely and harder to test edge case.
            if (failedToRemoveHash)
            {
                try
                {
                    var fileRegex = new Regex(@"H[0-9A-Fa-f]{32}");
                    // Scans every hash file at the root. One unreadable file ends the whole scan
                    // through the outer catch, and the error is only logged.
                    var files = Directory.EnumerateFiles(RootPathProvider.RootPath, "H*.altj")
                        .Select(file => fileRegex.Match(file))
                        .Where(match => match.Success);

                    foreach (var match in files)
                    {
                        var f = Path.Combine(RootPathProvider.RootPath, match.Value + ".altj");
                        // Deserializes each hash file in full; the cost grows with the number of
                        // realms, as the comment above notes.
                        var realmDetails = f.DeserializeFromFile<RealmDetails>();
                        // Deletes every hash file that points at this realm, not just the first
                        // one found.
                        if (realmDetails.RealmId == detail.RealmId)
                        {
                            Tracer.Info("Deleting " + f, this, methodName: nameof(RepairDeleteRealm));
                            File.Delete(f);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to find realm hash", ex, this, methodName: nameof(RepairDeleteRealm));
                }
            }

            // Runs even when the hash file could not be removed; a missing realm folder makes the
            // archive step a no-op.
            ArchiveFolder(realmFolder, archive);

            // Remove SFS trigger in archive
            var archiveTrigger = Path.Combine(Path.Combine(archive, realmFolder.MakeRelative(RootPathProvider.RootPath)), "LannotoStartFromScratch.dat");
            // The trigger's archived path follows the same root-relative layout that ArchiveFolder
            // used for the move.
            File.Delete(archiveTrigger);
        }

        /// <summary>
        /// Archives one entity and its lock folders into a single archive folder, then rewrites the
        /// realm tracking file so the entity's records are gone. Both the realm ID and the entity
        /// are required.
        /// </summary>
        private void RepairDeleteEntity(ResetCorruptionDetail detail)
        {
            if (detail.RealmId == Guid.Empty)
            {
                throw new ArgumentException("Realm ID is required");
            }

            if (detail.Entity == null)
            {
                throw new ArgumentNullException("Entity ID is required");
            }

            Tracer.Info("Archiving entity", this, methodName: nameof(RepairDeleteEntity));

            var realmFolderPaths = RootPathProvider.GetRealmPathProvider(detail.RealmId);
            var archive = GetUniqueArchiveFolder();
            // Content and locks share the same archive folder, so one repair stays together under
            // one time-stamped folder.
            ArchiveEntityFolder(realmFolderPaths, detail.Entity, archive);
            ArchiveEntityLocksFolder(realmFolderPaths, detail.Entity, archive);

            // We bypass IDatbase because it is not available yet and is also dependent on ThinDb
            var tf = new TrackingFile(realmFolderPaths.TrackingFilePath, realmFolderPaths.FileLockerPathProvider, configurationProvider.FileLockLongTimeout);
            Tracer.Info("Updating tracking file " + realmFolderPaths.TrackingFilePath, this, methodName: nameof(RepairDeleteEntity));

            // Opens the existing file with FileMode.Open, so a realm with no tracking file throws
            // here after its folders have been moved.
            using (var locker = tf.LockAndOpen(FileMode.Open, FileAccess.ReadWrite))
            {
                // The rewrite function receives every current record and returns the full
                // replacement list.
                locker.RewriteTrackingFile(
                    records =>
                    {
                        // Remove all our tracking metadata...
                        var result = records.Where(rec => !(rec.Payload is EntityPayload) || !Equals(((EntityPayload)rec.Payload).Entity, detail.Entity)).ToList();

                        // ...as well as the special index
                        foreach (var id in result.Where(r => r.Category == FileCategory.Index).Select(r => ((IdPayload)r.Payload).Id).ToList())
                        {
                            // For each Index record that remains, a RemovedIndex record pairing
                            // the entity with that ID is appended. Every remaining Index record
                            // must carry an IdPayload, or the cast throws. The IDs are copied with
                            // ToList first, because result is changed during the loop.
                            result.Add(new FileMetadata(FileCategory.RemovedIndex, new EntityIdPayload(detail.Entity, id)));
                        }

                        // Returns the list that replaces the tracking file's contents: the kept
                        // records plus the appended RemovedIndex entries.
                        return result;
                    });
            }
        }

        /// <summary>
        /// With no archive folder given, a fresh one is made, so the method can be used alone or as
        /// part of one repair.
        /// </summary>
        private void ArchiveEntityFolder(RealmFolderPathProvider pathProvider, EntityIdentifier entity, string archiveFolder = null)
        {
            archiveFolder = archiveFolder ?? GetUniqueArchiveFolder();

            // Move the actual content
            var entityFolder = pathProvider.GetEntityFolder(entity);
            ArchiveFolder(entityFolder, archiveFolder);

            // Remove SFS trigger file in entity archive
            var archiveTrigger = Path.Combine(Path.Combine(archiveFolder, entityFolder.MakeRelative(RootPathProvider.RootPath)), "LannotoStartFromScratch.dat");
            // Deletes the trigger from the archived entity copy, so the archive is not mistaken
            // for a pending reset.
            File.Delete(archiveTrigger);
        }

        private void ArchiveEntityLocksFolder(RealmFolderPathProvider pathProvider, EntityIdentifier entity, string archiveFolder = null)
        {
            archiveFolder = archiveFolder ?? GetUniqueArchiveFolder();

            // The file lockers are located in folders correspdonding to the realm folder structure (we duplicate rather than calculate)
            var repeatedEntityFolder = pathProvider.GetEntityFolder(entity).Replace(pathProvider.RealmBasePath + "\\", string.Empty);
            // The lock tree mirrors the realm tree, so the entity's lock folder is found by the
            // same relative path under LocksFolder.
            var lockerEntityFolder = Path.Combine(pathProvider.LocksFolder, repeatedEntityFolder);

            ArchiveFolder(lockerEntityFolder, archiveFolder);
        }

        /// <summary>
        /// A missing source folder is logged and skipped. An existing one is moved whole to the
        /// archive folder plus the source's path relative to the root.
        /// </summary>
        private void ArchiveFolder(string sourceFolder, string archiveFolder)
        {
            Tracer.Info("Archiving from '" + sourceFolder + "' to '" + archiveFolder + "'", this, methodName: nameof(ArchiveFolder));
            if (Directory.Exists(sourceFolder))
            {
                // For example, root R, source R\X\Y and archive A give destination A\X\Y, as
                // MakeRelative(RootPath) gives the X\Y part.
                var destinationFolder = Path.Combine(archiveFolder, sourceFolder.MakeRelative(RootPathProvider.RootPath));
                Tracer.Info("Moving '" + sourceFolder + "' to '" + destinationFolder + "'", this, methodName: nameof(ArchiveFolder));
                // Only the parent is created, because Directory.Move requires that the destination
                // folder itself not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFolder));
                Directory.Move(sourceFolder, destinationFolder);
            }
        }

        /// <summary>
        /// Each call gives a new folder under ArchiveFolderPath, named by the UTC second and then
        /// by a GUID. Repairs made within the same second never share a folder.
        /// </summary>
        private string GetUniqueArchiveFolder()
        {
            // We store based upon time so multiple backups just show up in multiple places
            var now = DateTime.UtcNow;
            var guid = Guid.NewGuid();

            // The timestamp groups by second and the GUID keeps folders unique within it, for
            // example LannotoTrash\20240101T120000Z\<32 hex digits>.
            return Path.Combine(ArchiveFolderPath, $"{now:yyyyMMdd'T'HHmmssK}", $"{guid:N}");
        }

        /// <summary>
        /// Inside the root folder, so archived realms stay on the same volume as the live files.
        /// </summary>
        public string ArchiveFolderPath => Path.Combine(RootPathProvider.RootPath, "LannotoTrash");

        #region IRealmEnumeratorProvider

        /// <summary>
        /// Reads the details copy inside the realm folder, not the root hash file, so a realm whose
        /// copy is missing throws here.
        /// </summary>
        internal RealmDetails GetRealmSelectorFromRealmDetails(Guid guid)
        {
            var realmDetailsPath = RootPathProvider.GetRealmPathProvider(guid).RealmDetailsPath;
            using (var realmHashStream = new FileStream(realmDetailsPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return realmHashStream.DeserializeFromStream<RealmDetails>();
            }
        }

        /// <summary>
        /// Lists the details of each realm folder under the root, keeping all of them when
        /// storeServiceId is empty, or those whose DedupServiceId equals its string form. The
        /// sequence is lazy: files are read only when it is enumerated, and a folder name that
        /// Guid.Parse rejects, or a missing details copy, throws then.
        /// </summary>
        public IEnumerable<RealmDetails> GetRealmsDetails(Guid storeServiceId)
        {
            if (Directory.Exists(RootPathProvider.RootPath))
            {
                return Directory.GetDirectories(RootPathProvider.RootPath).Where(dir => RootPathProvider.RealmRegex.Match(dir).Success)
                    .Select(s => GetRealmSelectorFromRealmDetails(Guid.Parse(new DirectoryInfo(s).Name)))
                    .Where(s => storeServiceId == Guid.Empty || s.DedupServiceId == storeServiceId.ToString());
            }

            // A root that does not exist yet holds no realms, so an empty sequence is returned and
            // nothing is thrown.
            return Enumerable.Empty<RealmDetails>();
        }

        /// <summary>
        /// Adds up the tracked size of every realm picked by the same service filter. Each realm
        /// gets its own store from the factory, and finally releases it even when GetTrackedSize
        /// throws. The sum is logged with the time taken.
        /// </summary>
        public long GetTrackedSize(Guid storeServiceId)
        {
            // Holds the running total of tracked bytes across realms; it starts at 0, so no
            // matching realms gives 0.
            long sizeFreed = 0L;

            var watch = new Stopwatch();
            watch.Start();

            // Enumerating here triggers the lazy file reads in GetRealmsDetails, so their errors
            // come up inside this loop.
            var realms = GetRealmsDetails(storeServiceId);
            foreach (var realm in realms)
            {
                var store = storeFactory.GetStore(backupLocation, backupTargetType.IsPrimaryBackup(), realm.RealmId);
                try
                {
                    sizeFreed += store.GetTrackedSize();
                }
                finally
                {
                    storeFactory.Release(store);
                }
            }

            Tracer.Info($"Tracked size is {sizeFreed.FormatBytesAsHumanReadable()} ({sizeFreed}), duration: {watch.Elapsed.FormatTimeSpanAsHumanReadable()}", this, methodName: nameof(GetTrackedSize));

            return sizeFreed;
        }

        #endregion
    }
}
