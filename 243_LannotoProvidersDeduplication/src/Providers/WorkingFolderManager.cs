/*
 * Manages a per-VM local working folder of deduplication files and keeps it consistent with a
 * backup repository. One of the Setup overloads fixes the customer, cluster and VM ids and builds
 * the folder path WorkingFolder/customer-or-Default/cluster/vm, and any later Setup call must
 * repeat the same ids or the same context. Path members name the lifetime, mapping, interim and
 * integrity files inside that folder, and the fetch and put methods move those files between disk
 * and the IRepositoryBackupContext. StartOperation and EndSuccessfulOperation bracket a backup
 * with an integrity file whose last-successful-backup id stays empty while work is in progress,
 * and the Check methods test that id locally and against the repository.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Base.Utilities.String;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Data;

namespace Lannoto.Providers.Deduplication.Providers
{
    /// <summary>
    /// Holds mutable per-instance state: ids, the resolved VM folder, the repository context and
    /// cached integrity records, so one instance serves one VM.
    /// </summary>
    public class WorkingFolderManager : IWorkingFolderManager
    {
        /// <summary>
        /// With the single placeholder, the customer folder name is the customer id itself.
        /// </summary>
        private const string CustomerFolderPattern = "{0}";
        /// <summary>
        /// Folder used when no customer id is given; Setup rejects a customer id equal to this name
        /// so the two cannot share a folder.
        /// </summary>
        private const string CustomerFolderDefault = "Default";
        private const string LifetimeDbFilename = "Lifetime.altdb";
        /// <summary>
        /// For a UTC timestamp the K specifier writes "Z", so names have the form Map, eight date
        /// digits, T, six time digits, Z and the extension; the interim patterns below add an "i"
        /// before the extension.
        /// </summary>
        private const string MappingDbPattern = "Map{0:yyyyMMdd'T'HHmmssK}.altdb";
        private const string InterimDbPattern = "Map{0:yyyyMMdd'T'HHmmssK}i.altdb";
        private const string PartialInterimDbPattern = "PartialMap{0:yyyyMMdd'T'HHmmssK}i.altdb";
        private const string IntegrityCheckFilename = "Integrity.altj";
        private const string DetailsVmNameExtension = ".details.dat";
        private const string DetailsHostIdExtension = ".details_host.dat";
        private const string DetailsHostNameExtension = ".details_host_name.dat";
        private const string DetailsClusterIdExtension = ".details_cluster.dat";

        /// <summary>
        /// Resolved once in Setup and never recomputed, so changing WorkingFolder afterwards does
        /// not move VmFolder, although CustomerFolder and ClusterFolder follow the new value.
        /// </summary>
        private string vmFolder;
        private string customerId;
        private string clusterId;
        private string vmId;
        private IRepositoryBackupContext repoBackupContext;
        /// <summary>
        /// In-memory copy of the integrity file; filled by CheckWorkingFolderIntegrity or
        /// StartOperation and written back by SaveWorkingFolderInfo.
        /// </summary>
        private WorkingFolderInfo workingFolderInfo;
        /// <summary>
        /// Repository-side record cached by CheckInSyncWithBackupLocation and reused by
        /// EndSuccessfulOperation when it writes the new id.
        /// </summary>
        private LastSuccessfulBackupInfo lastSuccessfulBackupInfo;

        public readonly ILogProvider Logger;
        /// <summary>
        /// Public and writable; the root under which customer folders are placed.
        /// </summary>
        public string WorkingFolder;

        public WorkingFolderManager(string workingFolder, ILogProvider logger)
        {
            // Whitespace-only paths are rejected along with null and empty ones; the logger is
            // stored without a null check.
            if (String.IsNullOrWhiteSpace(workingFolder))
                throw new ArgumentNullException("workingFolder");
            this.Logger = logger;
            this.WorkingFolder = workingFolder;
        }

        //****************************************
        #region Setup
        //****************************************

        private void ValidateMatchingParameters(string customerId, string clusterId, string vmId)
        {
            // Static object.Equals treats two nulls as equal and compares strings ordinally, so a
            // null customer id matches only a null one and ids differing only in case do not
            // match.
            if (!Equals(this.customerId, customerId) || !Equals(this.clusterId, clusterId) || !Equals(this.vmId, vmId))
                throw new InvalidOperationException("Inconsistent setup parmeters");
        }

        public void Setup(IRepositoryBackupContext repoBackupContext)
        {
            if (repoBackupContext == null)
                throw new ArgumentNullException("repoBackupContext");

            // The first context to arrive either defines the ids or, if the string overload
            // already ran, must agree with them; later calls are accepted only for the very same
            // context instance.
            if (this.repoBackupContext == null)
            {
                if (vmFolder == null)
                {
                    //backup
                    BackupDescriptor backupDescriptor = repoBackupContext.BackupDescriptor;
                    Setup(backupDescriptor.CustomerId, backupDescriptor.ClusterId, backupDescriptor.VmId);
                }
                else
                {
                    //check if matched pre
                    BackupDescriptor backupDescriptor = repoBackupContext.BackupDescriptor;
                    ValidateMatchingParameters(backupDescriptor.CustomerId, backupDescriptor.ClusterId, backupDescriptor.VmId);
                }
                this.repoBackupContext = repoBackupContext;
            }
            else
            {
                // Interfaces have no operator overloads, so this is a reference comparison: an
                // equal but distinct context object still throws.
                if (this.repoBackupContext != repoBackupContext)
                    throw new InvalidOperationException("Inconsistent setup parmeters");
            }
        }

        public void Setup(string customerId, string clusterId, string vmId)
        {
            // Only the first call stores ids and computes the folder; repeated calls just verify
            // the ids and re-create the folder.
            if (vmFolder == null)
            {
                //create folder structure
                if (customerId != null)
                {
                    // A null customer id is allowed and maps to the Default folder, but an empty
                    // id or one equal to "Default" in any case is rejected.
                    if (customerId.Length == 0 || CustomerFolderDefault.Equals(customerId, StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("customerId");
                }
                if (clusterId == null)
                    throw new ArgumentNullException("clusterId");
                if (vmId == null)
                    throw new ArgumentNullException("vmId");

                this.customerId = customerId;
                this.clusterId = clusterId;
                this.vmId = vmId;

                // The ids must be assigned before this call because ClusterFolder throws while
                // clusterId is null.
                vmFolder = CalculateVmFolder();
            }
            else
            {
                //check if matched pre
                ValidateMatchingParameters(customerId, clusterId, vmId);
            }

            //ensure folders exist
            FolderOp.Create(vmFolder);
        }

        public string CustomerFolder
        {
            // Does not throw before setup; with no customer id it yields WorkingFolder\Default.
            get { return Paths.Combine(WorkingFolder, customerId != null ? String.Format(CustomerFolderPattern, customerId) : CustomerFolderDefault); }
        }

        public string ClusterFolder
        {
            get
            {
                if (clusterId == null) throw new InvalidOperationException("Provider is not set up");
                return Paths.Combine(CustomerFolder, clusterId);
            }
        }

        private string CalculateVmFolder()
        {
            return Paths.Combine(ClusterFolder, vmId);
        }

        /// <summary>
        /// Every file path built through this property throws InvalidOperationException until Setup
        /// has run.
        /// </summary>
        public string VmFolder {
            get
            {
                if (vmFolder == null) throw new InvalidOperationException("Provider is not set up");
                return vmFolder;
            }
        }

        //****************************************
        #endregion
        //****************************************

        //****************************************
        #region Operations
        //****************************************

        public string LifetimeDbPath
        {
            get { return Paths.Combine(VmFolder, LifetimeDbFilename); }
        }

        public string GetMappingDbPath(DateTime timestamp)
        {
            // The UTC requirement makes the K specifier emit "Z"; a Local timestamp would put an
            // offset with colons into the file name and would no longer match the cleanup pattern.
            if (timestamp.Kind != DateTimeKind.Utc)
                throw new ArgumentException("Timestamp must be in UTC", "timestamp");
            return Paths.Combine(VmFolder, String.Format(MappingDbPattern, timestamp));
        }

        public string GetInterimDbPath(DateTime timestamp)
        {
            if (timestamp.Kind != DateTimeKind.Utc)
                throw new ArgumentException("Timestamp must be in UTC", "timestamp");
            return Paths.Combine(VmFolder, String.Format(InterimDbPattern, timestamp));
        }

        public string GetPartialInterimDbPath(DateTime timestamp)
        {
            if (timestamp.Kind != DateTimeKind.Utc)
                throw new ArgumentException("Timestamp must be in UTC", "timestamp");
            return Paths.Combine(VmFolder, String.Format(PartialInterimDbPattern, timestamp));
        }

        public string IntegrityCheckFilePath
        {
            get { return Paths.Combine(VmFolder, IntegrityCheckFilename); }
        }

        /// <summary>
        /// The serialized file goes straight into the VM folder under the given name, overwriting
        /// any file of that name.
        /// </summary>
        public void SaveDataToVmFolder<T>(T data, string filename)
        {
            if (String.IsNullOrWhiteSpace(filename))
                throw new ArgumentNullException("filename");

            // Uses the field rather than VmFolder, so the "not set up" check of that property is
            // bypassed and callers must run Setup first; the same holds for the load and delete
            // methods below.
            string workingFilename = Paths.Combine(this.vmFolder, filename);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Saving " + data.GetType().Name + ": " + workingFilename);

            SafeJsonSerializer serializer = new SafeJsonSerializer();
            serializer.SerializeToDiskSafe(data, workingFilename);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Saved");
        }

        /// <summary>
        /// Unlike the save method, the filename is not checked here before the path is combined.
        /// </summary>
        public T LoadDataFromVmFolder<T>(string filename)
        {
            string workingFilename = Paths.Combine(this.vmFolder, filename);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Loading " + typeof (T).Name + ": " + workingFilename);

            SafeJsonSerializer serializer = new SafeJsonSerializer();
            T data = serializer.DeserializeFromDiskSafe<T>(workingFilename);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Loaded");
            return data;
        }

        public void DeleteDataFromVmFolder(string filename)
        {
            string workingFilename = Paths.Combine(this.vmFolder, filename);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Deleting: " + workingFilename);

            FileOp.SafeDelete(workingFilename);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Deleted");
        }

        private void LoadWorkingFolderInfo()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Loading: " + IntegrityCheckFilePath);
            var serializer = new SafeJsonSerializer();
            // Overwrites any in-memory copy, so a later StartOperation reuses the instance just
            // read.
            this.workingFolderInfo = serializer.DeserializeFromDiskSafe<WorkingFolderInfo>(IntegrityCheckFilePath);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Loaded");
        }

        private void SaveWorkingFolderInfo()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Saving: " + IntegrityCheckFilePath);
            var serializer = new SafeJsonSerializer();
            serializer.SerializeToDiskSafe(this.workingFolderInfo, IntegrityCheckFilePath);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Saved");
        }

        /// <summary>
        /// Returns false instead of throwing: a missing or unreadable file, a null result or an
        /// empty id all end in the catch block with a warning.
        /// </summary>
        public bool CheckWorkingFolderIntegrity()
        {
            try
            {
                //validate local integrity file
                LoadWorkingFolderInfo();
                // An empty id is what StartOperation writes, so it means a started operation never
                // reached EndSuccessfulOperation.
                if (workingFolderInfo.LastSuccessfulBackupId.Equals(Guid.Empty))
                    throw new ApplicationException("Working folder info indicates an unfinished operation");
                return true;
            }
            catch (Exception ex)
            {
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Integrity check failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the local file only if nothing is held in memory, then compares its id with the
        /// repository's; any failure, including a context that was never set up, yields false.
        /// </summary>
        public bool CheckInSyncWithBackupLocation()
        {
            try
            {
                //validate local integrity file
                if (workingFolderInfo == null && !CheckWorkingFolderIntegrity())
                    return false;

                //validate last success in database
                lastSuccessfulBackupInfo = repoBackupContext.FetchLastSuccessfulBackupInfo();
                // Example: local id A and repository id B give false with both ids in the warning;
                // equal ids give true.
                if (!workingFolderInfo.LastSuccessfulBackupId.Equals(lastSuccessfulBackupInfo.LastSuccessfulBackupId))
                    throw new ApplicationException(String.Format("LastSuccessfulBackupId mismatch: Working={0} Repo={1}", workingFolderInfo.LastSuccessfulBackupId, lastSuccessfulBackupInfo.LastSuccessfulBackupId));
                return true;
            }
            catch (Exception ex)
            {
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Integrity check failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Marks the folder as in progress by persisting an empty id before any work, so a crash
        /// leaves an integrity file that CheckWorkingFolderIntegrity rejects.
        /// </summary>
        public void StartOperation()
        {
            //prepare in-memory integrity file
            if (this.workingFolderInfo == null)
                this.workingFolderInfo = new WorkingFolderInfo();
            else
                this.workingFolderInfo.LastSuccessfulBackupId = Guid.Empty;

            // make sure folder exists
            FolderOp.Create(VmFolder);

            //save integrity file locally
            SaveWorkingFolderInfo();
        }

        /// <summary>
        /// Generates a fresh id, writes it to the repository first and to the local file second,
        /// then cleans up; if the repository write throws, the local file still holds the empty id
        /// from StartOperation and the folder stays marked unfinished.
        /// </summary>
        public Guid EndSuccessfulOperation()
        {
            if (this.workingFolderInfo == null)
                this.workingFolderInfo = new WorkingFolderInfo();
            // If no sync check ran, a new record is created, so only the id is carried into the
            // repository record in that case.
            if (this.lastSuccessfulBackupInfo == null)
                this.lastSuccessfulBackupInfo = new LastSuccessfulBackupInfo();

            //save integrity file remotely
            this.workingFolderInfo.LastSuccessfulBackupId = Guid.NewGuid();
            lastSuccessfulBackupInfo.LastSuccessfulBackupId = this.workingFolderInfo.LastSuccessfulBackupId;
            repoBackupContext.PutLastSuccessfulBackupInfo(lastSuccessfulBackupInfo);

            //save integrity file locally
            SaveWorkingFolderInfo();

            //cleanup
            CleanupAfterSuccessfulOperation();

            // The returned id is the same value now stored both locally and in the repository.
            return this.workingFolderInfo.LastSuccessfulBackupId;
        }

        /// <summary>
        /// Deletes leftover interim files from the VM folder; every failure is only logged, so
        /// cleanup never fails the successful operation.
        /// </summary>
        private void CleanupAfterSuccessfulOperation()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cleaning up VM folder");
            try
            {
                //delete leftover files
                Regex searchForFilesMissedIntoRepository = new Regex(@"\\Map[0-9]{8}T[0-9]{6}Zi.altdb$");
                int deletedCnt = 0;
                // Counts both non-matching files and matching files whose deletion failed.
                int skippedCnt = 0;
                foreach (string file in FolderSearch.GetFilePattern(this.VmFolder, "*.*"))
                {
                    if (searchForFilesMissedIntoRepository.IsMatch(file))
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Deleting: " + file);
                        try
                        {
                            FileOp.SafeDelete(file);
                            deletedCnt++;
                        }
                        catch (Exception ex)
                        {
                            Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed", ex);
                            skippedCnt++;
                        }
                    }
                    else
                        skippedCnt++;
                }
                Logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Deleted {0} files (skipped {1}).", deletedCnt, skippedCnt));
            }
            catch (Exception ex)
            {
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Cleanup failed", ex);
            }
        }

        //****************************************
        #endregion
        //****************************************

        //****************************************
        #region Database management
        //****************************************

        public void FetchOrCreateLifetimeDatabase(bool updateLifetime = false)
        {
            // LifetimeDbPath lies in VmFolder, so this creates the VM folder, which the repository
            // then fills with the lifetime file.
            FolderOp.Create(Paths.GetDirectoryName(LifetimeDbPath));
            repoBackupContext.FetchOrCreateLifetimeDatabase(LifetimeDbPath);
            // GetInterimDbPath is passed as a delegate so the repository can turn interim
            // timestamps into local paths; the upload happens only when a merge took place and the
            // caller asked for it.
            if (repoBackupContext.MergeFollowingInterimsIntoLifetime(LifetimeDbPath, GetInterimDbPath) && updateLifetime)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Interims were merged into local lifetime copy and upload lifetime was requested");
                // The repository's last-successful-backup record is removed before the merged
                // lifetime file is uploaded.
                repoBackupContext.DeleteLastSuccessfulBackupInfo();
                PutLifetimeDatabase();
            }
        }

        public void PutLifetimeDatabase()
        {
            // Opened read-only with FileMode.Open, so the lifetime file must already exist; the
            // stream is disposed once the repository has consumed it.
            using (CompatibleFileStream fileStream = new CompatibleFileStream(LifetimeDbPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, FileOp.FileAttrib.Hidden, Logger))
            {
                repoBackupContext.PutLifetimeDatabase(fileStream);
            }
        }

        /// <summary>
        /// The returned path is built from the requested version, while FetchMappingDatabase itself
        /// writes to the path of the milestone version the repository picks.
        /// </summary>
        public string FetchMappingDatabaseIfNotFound(DateTime version)
        {
            string path = GetMappingDbPath(version);
            if (!FileOp.Exists(path))
                this.FetchMappingDatabase(version);
            return path;
        }

        public void FetchMappingDatabase(DateTime version)
        {
            // The repository chooses which milestone to start from for the requested version; the
            // merges below bring it forward.
            DateTime fetchVersion = repoBackupContext.GetLatestMilestoneVersion(new Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier(customerId, clusterId, vmId), version);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Fetching previous milestone file: " + fetchVersion.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));
            string path = GetMappingDbPath(fetchVersion);
            FetchMappingDatabaseResult fetchMappingDatabaseResult = repoBackupContext.FetchMappingDatabase(fetchVersion, path);
            // A partial milestone is merged with partial interims and the merged result is then
            // updated from the lifetime database; a complete one is merged with full interims.
            if (fetchMappingDatabaseResult.IsPartial)
            {
                string tmpMapping = repoBackupContext.MergeFollowingInterimsIntoMapping(path, GetMappingDbPath, GetPartialInterimDbPath);
                repoBackupContext.UpdateMappingFromLifetime(tmpMapping);
            }
            else
            {
                //merge the milestone with subsequent interims to get back to the latest mapping state
                repoBackupContext.MergeFollowingInterimsIntoMapping(path, GetMappingDbPath, GetInterimDbPath);
            }
        }

        public void PutMappingDatabase(DateTime version)
        {
            // Requires the mapping file for this version to exist already; the stream is read-only
            // and shared for reading.
            using (CompatibleFileStream fileStream = new CompatibleFileStream(GetMappingDbPath(version), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, FileOp.FileAttrib.Hidden, Logger))
            {
                repoBackupContext.PutMappingDatabase(fileStream);
            }
        }

        public void PutInterimDatabase(DateTime version)
        {
            // Same pattern as the mapping upload, but for the interim file name with the "i"
            // suffix.
            using (CompatibleFileStream fileStream = new CompatibleFileStream(GetInterimDbPath(version), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, FileOp.FileAttrib.Hidden, Logger))
            {
                repoBackupContext.PutInterimDatabase(fileStream);
            }
        }

        public void DeleteVmFolder()
        {
            FolderOp.Delete(VmFolder);
        }

        /// <summary>
        /// Records VM details as empty marker files whose names carry the values; any failure,
        /// including a missing setup, is logged and swallowed.
        /// </summary>
        public void SaveVmDetails(string vmName, string vmClusterId, string vmHostId, string vmHostName)
        {
            try
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating working folder vm details");

                // Thrown inside the try block, so a call before setup only produces a warning.
                if (vmFolder == null) throw new InvalidOperationException("VmFolder is not set yet");

                SaveVmDetailsFile(vmName, DetailsVmNameExtension);
                SaveVmDetailsFile(vmClusterId, DetailsClusterIdExtension);
                SaveVmDetailsFile(vmHostId, DetailsHostIdExtension);
                SaveVmDetailsFile(vmHostName, DetailsHostNameExtension);
            }
            catch (Exception ex)
            {
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to save vm details", ex);
            }
        }

        private void SaveVmDetailsFile(string name, string extension)
        {
            // Null or empty values create no file.
            if (String.IsNullOrEmpty(name))
                return;

            // Example: a VM name "vm-a" gives a file named after the sanitized value plus
            // ".details.dat", whose content stays empty.
            string filename = name.SanitizeFilename() + extension;
            string path = Paths.Combine(this.VmFolder, filename);

            // An existing marker is left untouched, and markers for older values are never
            // removed, so several can accumulate.
            if (!FileOp.Exists(path))
            {
                using (new CompatibleFileStream(path, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, FileOp.FileAttrib.Hidden | FileOp.FileAttrib.Temporary, Logger))
                { }
            }
        }

        public void DeleteRepositoryLastSuccessfulBackupInfo()
        {
            repoBackupContext.DeleteLastSuccessfulBackupInfo();
        }

        //****************************************
        #endregion
        //****************************************
    }
}
