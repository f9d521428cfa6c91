/*
 * An in-process dedup service that passes block lookups, tracking and untracking straight to a
 * HashDB checksum database held in memory. Lookups and tracking are gated on a service state that
 * Start and Stop switch. A realm mapping record holds per-realm rebuild states and is saved as
 * JSON. The database is saved to a checksum file under the profile folders. The database's memory
 * budget can be derived from the machine's free physical memory, read through WMI, and must be set
 * before InitialiseDb creates the HashDB, since it is only passed to the constructor.
 */
using System;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.DataSerializers;
using System.Collections.Generic;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Service;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Logging;
using System.Linq;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class DedupServiceDirect : IDedupService
    {
        IProfileFolderProvider profileFolderProvider;
        ILogProvider logProvider;

        private JsonSerializer jsonSerializer = new JsonSerializer();
        /// <summary>
        /// Realm mappings checked by Start and edited by RebuildCompleted and
        /// ClearRealmDataAndKillList; the whole object is written to disk by SaveRealmMappings.
        /// </summary>
        private MappingDetails realmMappingFile = new MappingDetails();
        /// <summary>
        /// Memory budget in bytes handed to the HashDB constructor; -1 marks that SetMaxMemory
        /// found too little free memory or could not read it.
        /// </summary>
        long hashDbMaxMemory = -1;

        public Guid RealmID { get; private set; }

        /// <summary>
        /// The three lists are parallel and read by the same index, with the count taken from
        /// checksum only, so a shorter rawId or rawOffset list throws ArgumentOutOfRangeException.
        /// Unlike LookupBlock and TrackBlock, this does not check ServiceState.
        /// </summary>
        public void UntrackBlocksExact(List<byte[]> checksum, List<ushort> rawId, List<long> rawOffset)
        {
            int count = checksum.Count;
            for (int ctr = 0; ctr < count; ctr++)
            {
                hashDb.UntrackBlockExact(checksum[ctr], rawId[ctr], rawOffset[ctr]);
            }
        }

        public DedupServiceDirect(
            IProfileFolderProvider profileFolderProvider,
            Guid realmId,
            ILogProvider logProvider = null)
        {
            // profileFolderProvider is required because every path used for saving and loading
            // comes from it; logProvider may be null.
            if (profileFolderProvider == null)
                throw new ArgumentNullException(nameof(profileFolderProvider));
            this.profileFolderProvider = profileFolderProvider;
            this.logProvider = logProvider;

            RealmID = realmId;
            throw new NotImplementedException("DedupServiceDirect has not been updated since DedupTCPServer supports realm db unloading");
        }

        public string DedupServiceId { get { return null; } }


        /// <summary>
        /// SaveHashDb writes beside this path with a ".tmp" suffix before swapping the files.
        /// </summary>
        string HashDbPath
        {
            get
            {
                return Paths.Combine(profileFolderProvider.DedupServiceChecksumDbFolder, "ChecksumDb.dat");
            }
        }

        /// <summary>
        /// Worked budgets: 100 MiB free is kept whole at 100 MiB; 1 GiB free gives 204.8 MiB,
        /// raised to the 512 MiB floor; 4 GiB free gives about 819 MiB; 16 GiB free gives 3276.8
        /// MiB, capped at 2048 MiB. Under 64 MiB free, including the -1 failure value, the budget
        /// becomes -1.
        /// </summary>
        void SetMaxMemory()
        {
            hashDbMaxMemory = GetFreeMemory();
            if (hashDbMaxMemory < 64 * 1024 * 1024)
            {
                hashDbMaxMemory = -1;
                return;
            }
            if (hashDbMaxMemory >= 512 * 1024 * 1024)
            {
                hashDbMaxMemory = (long)(hashDbMaxMemory * 0.2);
                if (hashDbMaxMemory < 512 * 1024 * 1024)
                {
                    hashDbMaxMemory = 512 * 1024 * 1024;
                }
                if (hashDbMaxMemory > 2048L * 1024 * 1024)
                {
                    hashDbMaxMemory = 2048L * 1024 * 1024;
                }
            }
        }

        /// <summary>
        /// WMI reports FreePhysicalMemory in kilobytes, hence the multiply by 1024; if several
        /// instances are returned the last one wins. A reading of zero, or any exception, is logged
        /// or reported as -1.
        /// </summary>
        long GetFreeMemory()
        {
            long freeMemory = -1;
            try
            {
                var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM CIM_OperatingSystem");
                foreach (System.Management.ManagementObject item in searcher.Get())
                {
                    freeMemory = long.Parse(item["FreePhysicalMemory"].ToString());
                }
                if (freeMemory == 0)
                {
                    return -1;
                }
                return freeMemory * 1024;
            }
            catch (Exception ex)
            {
                logProvider.Trace("MemGetFreeMemory", "CANNOT GET FREE MEMORY", ex);
                return -1;
            }
        }

        public void Start(Guid realmId)
        {
            // All returns true on an empty mapping list, so with no mappings every realm is
            // rejected; RealmID itself is not changed here.
            if (realmMappingFile.RealmMappings.All(x => x.RealmGuid != realmId))
            {
                throw new InvalidOperationException("Realm not known to service: " + realmId);
            }
            ServiceState = DedupServiceState.StartedAndFunctional;
        }

        public void Stop()
        {
            ServiceState = DedupServiceState.Stopped;
        }

        public DedupServiceState ServiceState { get; private set; }

        public void LookupBlock(BlockDedup block)
        {
            try
            {
                // This exception is thrown inside the try, so the catch below wraps it and callers
                // see the _003 error with _002 as the inner exception.
                if (ServiceState != DedupServiceState.StartedAndFunctional)
                {
                    logProvider.Trace(this, MethodInfo.GetCurrentMethod(), string.Format("Block not looked up as Service State is {0}", ServiceState));
                    throw new Exception("ALTERR_DEDUPSERVICEDIRECT_002");
                }
                else
                {
                    BlockDedup result = hashDb.LookupBlock(block.PlaintextChecksum);

                    block.State = result.State;

                    // Location fields are copied only for a present block; for any other state the
                    // caller's existing values are left as they were.
                    if (block.State == BlockDedup.Status.Present)
                    {
                        block.RawDataFileId = result.RawDataFileId;
                        block.RawDataFileOffset = result.RawDataFileOffset;
                        block.SanityCheckCount = result.SanityCheckCount;
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to Lookup Block", ex);
                throw new Exception("ALTERR_DEDUPSERVICEDIRECT_003", ex);
            }
        }

        public void TrackBlock(BlockDedup block, bool rebuildMode = false)
        {
            try
            {
                // When not started, the block is only logged and skipped, so callers get no error,
                // unlike LookupBlock.
                if (ServiceState == DedupServiceState.StartedAndFunctional)
                {
                    hashDb.TrackBlock(block);
                }
                else
                {
                    logProvider.Trace(this, MethodInfo.GetCurrentMethod(), string.Format("Block not tracked as Service State is {0}", ServiceState));
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to Track Block", ex);
                throw new Exception("ALTERR_DEDUPSERVICEDIRECT_004", ex);
            }
        }

        public void RebuildCompleted()
        {
            try
            {
                // Only the in-memory mapping is changed; nothing is saved until SaveData or
                // ClearRealmDataAndKillList writes it. An unknown RealmID does nothing.
                var realmMapping = realmMappingFile.RealmMappings.FirstOrDefault(x => x.RealmGuid == RealmID);
                if (realmMapping != null)
                {
                    realmMapping.RebuildState = RebuildState.NotRequired;
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Rebuild Complete Failed", ex);
                throw new Exception("ALTERR_DEDUPSERVICEDIRECT_005", ex);
            }
        }

        public RebuildState CheckRealmRebuildStatus(bool canPerformRebuild)
        {
            throw new NotImplementedException();
        }

        public void WaitForRebuild(TimeSpan? timeout = null)
        {
            throw new NotImplementedException();
        }


        public void UnloadHashDb()
        {
            throw new NotImplementedException();
        }

        public void ClearRealmDataAndKillList(int rdfId)
        {
            try
            {
                var realmMapping = realmMappingFile.RealmMappings.FirstOrDefault(x => x.RealmGuid == RealmID);
                if (realmMapping != null)
                {
                    // Marking the realm Required and then saving both files records the rebuild
                    // need on disk, even if the realm has no mapping.
                    realmMapping.RebuildState = RebuildState.Required;
                }

                SaveRealmMappings();
                SaveHashDb();
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to set realm to rebuild", ex);
                // The original exception is logged above but not attached to the one thrown here.
                throw new Exception("ALTERR_DEDUPSERVICEDIRECT_007");
            }
        }


        public void SaveData()
        {
            try
            {
                // The mapping is saved first; if that throws, the hash database is not saved.
                // Errors are logged and swallowed, so callers are not told of a failed save.
                SaveRealmMappings();
                SaveHashDb();
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to save Checksum DB", ex);
            }
        }

        private void SaveRealmMappings()
        {
            if (!FolderOp.Exists(profileFolderProvider.DedupServiceFolderParent))
            {
                FolderOp.Create(profileFolderProvider.DedupServiceFolderParent);
            }
            // The folder containing the mapping path is created and the path is then passed to the
            // serializer as the target.
            FolderOp.Create(System.IO.Path.GetDirectoryName(profileFolderProvider.DedupServiceRealmsMappingPath));
            // The serializer writes the whole mapping object to the mapping path each time,
            // replacing any earlier content.
            jsonSerializer.SerializeToDisk(realmMappingFile, profileFolderProvider.DedupServiceRealmsMappingPath);
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Realm Mapping File Saved");
        }

        public void SaveHashDb()
        {
            try
            {
                if (!FolderOp.Exists(profileFolderProvider.DedupServiceFolderParent))
                {
                    FolderOp.Create(profileFolderProvider.DedupServiceFolderParent);
                }
                // The database is written to a temporary file first, and the existing file is only
                // replaced once that write has succeeded.
                string tempHashDbPath = HashDbPath + ".tmp";
                hashDb.WriteToFile(tempHashDbPath, CompressionAlgorithm.None);
                // The old file is deleted before the move because File.Move without an overwrite
                // flag throws when the destination exists. If the process stops between the delete
                // and the move, only the .tmp file is left.
                if (FileOp.Exists(HashDbPath))
                {
                    FileOp.SafeDelete(HashDbPath);
                }
                System.IO.File.Move(tempHashDbPath, HashDbPath);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to save Checksum DB", e);
                // Rethrown with its original stack after logging, unlike SaveData which swallows
                // errors.
                throw;
            }
        }

        public void SetMaximumMemory(long maximumMemory)
        {
            try
            {
                // Values below 64 MiB are refused, matching the floor SetMaxMemory uses. This
                // throw is caught below, so the caller only sees a log entry.
                if (maximumMemory < 64 * 1024 * 1024)
                {
                    throw new Exception("cannot set memory to less than 64MiB");
                }
                // HashDB reports through its return value whether the new limit requires a
                // rebuild.
                if (hashDb.SetMaximumMemory(maximumMemory))
                {
                    Rebuild();
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to set maximum memory of Checksum DB", e);
            }
        }

        void Rebuild()
        {
        }



        void InitialiseDb()
        {
            try
            {
                // The HashDB is built with whatever budget hashDbMaxMemory holds at this moment,
                // so SetMaxMemory has to run first for its value to apply.
                hashDb = new HashDB(logProvider, hashDbMaxMemory, true);
                if (FileOp.Exists(HashDbPath))
                {
                    try
                    {
                        hashDb.ReadFromFile(HashDbPath, CompressionAlgorithm.None);
                    }
                    catch (InsufficientMemoryException im)
                    {
                        logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to deserialize checksum db due to insufficient memory", im);
                        Rebuild();
                    }
                }
            }
            catch (Exception e)
            {
                ServiceState = DedupServiceState.UnrecoverableError;
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to initialise Checksum DB ", e);
            }
        }

        /// <summary>
        /// Assigned only in InitialiseDb; methods that use it before that call will find it null.
        /// </summary>
        HashDB hashDb;
    }
}
