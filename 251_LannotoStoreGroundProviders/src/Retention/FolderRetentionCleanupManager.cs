using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using Lannoto.Common.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;
using Lannoto.Store.Contracts;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.Factories;
using Lannoto.Store.Foundation.Providers;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Utils;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Contracts.Factories;
using Timer = System.Timers.Timer;

namespace Lannoto.Store.Ground.Providers.Retention
{
    /// <summary>
    /// Retention Cleanup is based on the design document Retention Cleanup v3.docx.
    /// </summary>
    internal class FolderRetentionCleanupManager : IStoreRetentionCleanupSession
    {
        /// <summary>
        /// Holds the deduplication service only for one PerformRetentionCleanup call; the service
        /// is released in that call's finally block.
        /// </summary>
        private readonly IDeduplicationServiceFactory dedupServiceFactory;
        private readonly IOperationService operationService;
        private readonly IDataVerificationManagerFactory dataVerificationManagerFactory;

        private IDataVerificationManager DataVerificationManager;
        private IRealmPathProvider LocalPathProvider;
        private LocalFolderManager LocalFolderManager;
        private readonly FolderStore store;
        private readonly IConfigurationProvider configProvider;
        /// <summary>
        /// Nonzero only while an RDF is restricted. The finally around each RDF resets it to 0, and
        /// a nonzero value at entry makes PerformRetentionCleanup throw.
        /// </summary>
        private int restrictedRdfId;

        protected bool KeepAliveInProgress;
        protected Timer StoreSessionKeepAliveTimer;
        private Guid realmId;
        /// <summary>
        /// Number of free space intervals sent to dedup per UntrackBlocksByFreeSpace call. For
        /// example, 2,500 free chunks go out as batches of 1024, 1024 and 452, the last one flushed
        /// only when a chunk offset equals the raw data file size.
        /// </summary>
        private static readonly int UntrackIntervalBatchSize = 1024;
        /// <summary>
        /// Heartbeat period for the operation service session while cleanup runs.
        /// </summary>
        private static TimeSpan keepAliveTimer = TimeSpan.FromMinutes(5);

        public FolderRetentionCleanupManager(IOperationService operationService, IDeduplicationServiceFactory dedupServiceFactory, IDataVerificationManagerFactory dataVerificationManagerFactory,
            IConfigurationProvider configurationProvider, FolderStore store, IRealmPathProvider localPathProvider = null)
        {
            this.operationService = operationService;
            this.dedupServiceFactory = dedupServiceFactory;
            this.dataVerificationManagerFactory = dataVerificationManagerFactory;
            LocalPathProvider = localPathProvider;
            this.store = store;
            configProvider = configurationProvider;
            this.realmId = this.store.RealmId;

            this.TraceAssembly();
            Tracer.Info($"Realm ID: {this.realmId}", this);
        }

        /// <summary>
        /// Assumes the FreeSpace database is located in a temp working folder and is renamed to the original name 
        /// Note this method does not delete the temp folder
        /// </summary>
        /// <param name="freeSpaceFileSite"></param>
        /// <param name="filelock"></param>
        /// <param name="freeSpaceMetaData"></param>
        private void UploadFreeSpace(FileDetails.FileSite freeSpaceFileSite, FileLocker filelock, FreeSpaceMetaData freeSpaceMetaData)
        {
            // The server path comes from the store's path provider, while the bytes are read from
            // the local temp copy. The two file names can differ.
            var filePath = this.store.PathProvider.GetFilePath(freeSpaceFileSite.FileInfo);
            using (var localHashFreeSpace = new FileStream(freeSpaceFileSite.TemporaryFileLocationPath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                //Set last updated metadata here
                freeSpaceFileSite.FileExtraMetadata = freeSpaceMetaData.EncodeAsBinary();
                // A heartbeat right before the upload, since the transfer itself sends none.
                this.operationService.HeartBeat();
                // Uses the caller's lock on the free space database instead of taking a new one.
                // The caller must still hold fileLocker at this point.
                var checkSum = this.store.PutFile_AlreadyLocked(filePath, freeSpaceFileSite, localHashFreeSpace, filelock, false);
                Tracer.Info("Uploaded free space database with checksum: " + BitConverter.ToString(checkSum), this);
            }
        }

        /// <param name="retentionDescriptor"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="rdfId">Optional. Can be used to only retention cleanup the specified RDF.</param>
        public void PerformRetentionCleanup(LocationOperationDescriptor retentionDescriptor, CancellationToken cancellationToken, int rdfId = 0)
        {
            //Note: Cleanup will need to be locked in the RCF. 
            Tracer.Info($"Configuration Provider", this.configProvider, this);
            Tracer.Info($"Operation descriptor", retentionDescriptor, this);

            if (retentionDescriptor == null)
            {
                throw new ArgumentNullException(nameof(retentionDescriptor));
            }

            if (retentionDescriptor.JobId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(retentionDescriptor.JobId));
            }

            // Only one RDF can be restricted per session at a time. A nonzero value here means
            // another cleanup on this instance is still in its restricted section.
            if (this.restrictedRdfId != 0)
            {
                var suppliedRdfInfo = rdfId == 0 ? "" : $", Supplied RDFId : {rdfId}";
                throw new InvalidOperationException($"Cannot restrict another RDF, restrictedRdfId : {this.restrictedRdfId} {suppliedRdfInfo}");
            }

            string tempFolderToDelete = null;
            // With no path provider supplied, a unique temp folder is created here. It is deleted
            // only if the run succeeds, so a failed run leaves its files behind.
            if (this.LocalPathProvider == null)
            {
                tempFolderToDelete = Path.Combine(this.configProvider.TempFolderPath, Guid.NewGuid().ToString());
                Tracer.Info("Temp folder: " + tempFolderToDelete, this);
                this.LocalPathProvider = new RealmFolderPathProvider(tempFolderToDelete, UncompressedFilenameProvider.Instance);
            }

            this.LocalFolderManager = new LocalFolderManager(this.configProvider.MergeInterimsSuppressCheckValidBoundaries, this.LocalPathProvider);
            this.LocalFolderManager.SetupWorkingFolder(this.store);
            Tracer.Info("Constructed local folder manager", this);
            
            // DataVerificationManager should use the store object and not not the realmpath provider.
            // Verification manager - so checking local folder does not work.
            this.DataVerificationManager = this.dataVerificationManagerFactory.GetDataVerificationManager(store, this.LocalFolderManager);
            
            try
            {
            
            //
            // Perform Retention Cleanup operation
            // 
            this.store.LogConfiguration();
            this.store.LogDataFolderFileList();
            
            this.store.CheckRealmHealth();

            // Cancelled here means the operation service session was never started, and the
            // finally block uses it to skip StopSession.
            var status = OperationStatus.Cancelled;
            IDeduplicationService dedupService = null;
            bool startedDedupSession = false;
            // The timer keeps the session alive during long steps like merging and the dedup
            // untracking.
            StoreSessionKeepAliveTimer = new Timer(keepAliveTimer.TotalMilliseconds);
            StoreSessionKeepAliveTimer.Elapsed += this.StoreSessionKeepAliveElapsedEvent;
            Tracer.Info($"RealmId :  {this.realmId}", this);

           
                try
                {
                    this.operationService.StartRetentionCleanupSession(this.realmId, retentionDescriptor.JobId);
                    // Set right after the session starts, so the finally block stops a session
                    // that has been started even if a later step throws.
                    status = OperationStatus.Success;
                    
                    this.StoreSessionKeepAliveTimer.Start();
                    Tracer.Info("Started retention cleanup session with OperationService", this);
                
                    dedupService = this.dedupServiceFactory.GetDeduplicationService(retentionDescriptor.Location.Id);

                    dedupService.StartSession(retentionDescriptor.Location.Id, this.realmId, retentionDescriptor.JobId);
                    Tracer.Info("Started Deduplication session", this);
                    // StopSession is called only when StartSession has succeeded.
                    startedDedupSession = true;

                    IEnumerable<int> rdfIdList;
                    if (rdfId == 0)
                    {
                        Tracer.Info("Will perform retention cleanup for all RDFs", this);
                        // ToArray takes a snapshot of the RDF IDs once, before any RDF is
                        // restricted.
                        rdfIdList = this.store.GetAllRdfIDs().ToArray();
                    }
                    else
                    {
                        rdfIdList = new[] { rdfId };
                    }

                    foreach (var currentRdf in rdfIdList)
                    {
                        Tracer.Info($"Will attempt to cleanup RDF {currentRdf}", this);

                        cancellationToken.ThrowIfCancellationRequested();

                        //Note: Must clean up the tmp folder after this block
                        try
                        {
                             // Retries with no delay or limit until the restriction is granted.
                             // Cancellation is not checked inside this loop.
                             while (!this.operationService.TryToRestrictRdf(currentRdf))
                             {
                                  Tracer.Info("Will retry restricting the RDF again", this);
                             }

                            this.restrictedRdfId = currentRdf;
                            Tracer.Info($"Restricted RDF {currentRdf}",this);
                            
                            // This method contains all steps listed in the document after the database has been restricted
                            this.PerformCleanupAfterRestriction(cancellationToken, dedupService);
                        }
                        finally
                        {
                            Tracer.Info($"Calling unrestrict RDf (Restricted Rdf Id: {this.restrictedRdfId}, Processing RDF: {currentRdf}) ", this);
                            // Unrestricts even when cleanup throws, so the RDF is never left
                            // locked and restrictedRdfId goes back to 0 for the next RDF.
                            this.operationService.UnrestrictRdf();
                            this.restrictedRdfId = 0;
                        }
                    }
                    status = OperationStatus.Success;
                }
                catch (Exception ex)
                {
                    Tracer.Fatal("Failed to perform retention cleanup", ex, this);
                    status = OperationStatus.Failed;
                    throw;
                }
                finally
                {
                    if (startedDedupSession)
                    {
                        Tracer.Info("Stopping Dedup Service Session", this);
                        dedupService.StopSession();
                    }

                    // Runs even when GetDeduplicationService threw, in which case dedupService is
                    // still null.
                    this.dedupServiceFactory.Release(dedupService);
                    dedupService = null;

                    // Stopped before StopSession so no heartbeat is sent for a session that has
                    // ended.
                    this.StoreSessionKeepAliveTimer.Stop();
                    if(status != OperationStatus.Cancelled)
                    {
                        Tracer.Info($"Will stop session with status : {status}", this);
                        this.operationService.StopSession(status);
                    }
                    else
                    {
                        Tracer.Info($"Not stopping session as it was not created yet.", this);
                    }
                    
                    //clean up tmp folder
                    if (status == OperationStatus.Success && !string.IsNullOrWhiteSpace(tempFolderToDelete))
                    {
                        Tracer.Info("Deleting temp folder: " + tempFolderToDelete, this);
                        try
                        {
                            Directory.Delete(tempFolderToDelete, true);
                        }
                        catch (Exception ex)
                        {
                            Tracer.Warn("Failed to delete temp folder", ex, this);
                        }

                        tempFolderToDelete = null;
                    }
                }
            }
            finally
            {
                // Is done after the above operation service session is done, for readability
                this.dataVerificationManagerFactory.Release(this.DataVerificationManager);
            }
        }

        /// <summary>
        /// Runs steps 3 to 10 for restrictedRdfId. The caller must have restricted that RDF first.
        /// </summary>
        private void PerformCleanupAfterRestriction(CancellationToken cancellationToken, IDeduplicationService dedupService)
        {
            var sw = Stopwatch.StartNew();
            Tracer.Info($"Performing Retention cleanup on RDF with id : {this.restrictedRdfId}", this);
            
            // All code in this method assumes that the database has been restricted for this rdfId

            // Free space filename is based on rdf id
            var freespaceFilemetadata = new FileDetails.FileMetadata(FileDetails.FileCategory.FreeSpaceDatabase, new FilePayloads.IdPayload(this.restrictedRdfId));
            Tracer.Info($"Free space database calculated as : {freespaceFilemetadata}", this);
            var freeSpaceFileServerPath = this.store.PathProvider.GetFilePath(freespaceFilemetadata); 

            // Update MetaData to retrieve the Upload Md5
            this.store.UpdateFileMetadata();

            // Locals to hold the objects produced while the free space database is locked
            FileDetails.FileSite freeSpaceFileSite;
            FreeSpaceMetaData freeSpaceMetaData;

            // Download our Unreferenced Blocks Record Database (BlackListDatabase)
            // Not downloading it to the temp folder, since it will be used to remove blocks from the LinkMaster
            var blackListDatabasePath = this.DataVerificationManager.FetchOrCreateBlackListDatabase(cancellationToken);

            //
            // Step 3: Merge the LinkMergings.  Because Link Merging files are rdf specific, we have to merge all of the Link Merging
            //
            IList<FileDetails.FileMetadata> interimLinkMerging = null;
            // The lock is on the free space database path. It is held across merging, rebuilding
            // and both uploads so that no other process reads a free space state that is half
            // updated.
            var fileLocker = new FileLocker(this.store.PathProvider.FileLockerPathProvider.MapPath(freeSpaceFileServerPath), false);
            try
            {
                // Shared read is allowed, so readers can still see the old free space database
                // while it is rebuilt.
                fileLocker.LockAllowSharedRead(this.configProvider.FileLockShortTimeout, FileAccess.ReadWrite);

                var rdfSpecificLinkMasterMetadata = new FileDetails.FileMetadata(FileDetails.FileCategory.LinkMaster,
                    new FilePayloads.IdPayload(this.restrictedRdfId));

                Stopwatch linkMergeFetchAndMergeStopWatch = Stopwatch.StartNew();
                // Main work Step 3
                var mergeLinkMasterWithLinkMergesResult = FolderLinkMasterManager.FetchAndMergeAllLinkMergedToLinkMaster(this.store,
                        this.LocalFolderManager, this.configProvider, cancellationToken, rdfSpecificLinkMasterMetadata, out interimLinkMerging);
                
                linkMergeFetchAndMergeStopWatch.Stop();
                Tracer.Info($"Merging of the all the link merged into the link masters took {linkMergeFetchAndMergeStopWatch.ElapsedMilliseconds} ms",this);
                
                //
                // Step 4: Scan through the LinkMaster remove any block that is not listed as referenced
                //
                Tracer.Info("Removing unreferenced blocks from LinkMaster at " + mergeLinkMasterWithLinkMergesResult.TemporaryFileLocationPath, this);
                // using the temp working directory
                using (var linkMaster = new LinkMaster(mergeLinkMasterWithLinkMergesResult.TemporaryFileLocationPath))
                {
                    linkMaster.Open();
                    // Blocks listed in the blacklist database are removed from the merged
                    // LinkMaster before free space is worked out, so their space shows up as free.
                    linkMaster.RemoveUnreferencedBlocks(blackListDatabasePath);
                    Tracer.Info("Finished removing unreferenced blocks from LinkMaster, will start rebuilding Free space database", this);

                    // Step 5 - Begin rebuilding the FreespaceDatabase
                    var rebuildFreespaceMetadata = new FileDetails.FileMetadata(FileDetails.FileCategory.FreeSpaceDatabase, 
                        new FilePayloads.IdPayload(this.restrictedRdfId));
                    // Note that Free space database in the temp folder will have not have the same file name
                    string tempWorkingFreespaceFilePath = this.LocalFolderManager.GetFilePath(rebuildFreespaceMetadata); 
                                        
                    // Explicit representation of the free space database file
                    freeSpaceFileSite = new FileDetails.FileSite
                    {
                        FileInfo = freespaceFilemetadata,
                        TemporaryFileLocationPath = tempWorkingFreespaceFilePath
                    };                  
    
                    // record the previous Free Space Database, note that we are deleting all but the most recent version
                    // Record the upload_md5 on the FreeSpace File so we can check integrity when we download it.

                    RebuildFreeSpace rebuilder = new RebuildFreeSpace(configProvider);
                    linkMergeFetchAndMergeStopWatch.Restart();
                    // The rebuild reads the cleaned LinkMaster, so it must run inside this using
                    // block before the LinkMaster is released.
                    freeSpaceMetaData = rebuilder.RebuildFreeSpaceDatabase(this.restrictedRdfId, tempWorkingFreespaceFilePath, linkMaster);
                    linkMergeFetchAndMergeStopWatch.Stop();
                    Tracer.Info("Rebuild of FreeSpaceDatabase took " + StringUtilities.FormatTimeSpanAsHumanReadable(linkMergeFetchAndMergeStopWatch.Elapsed), this);

                   // Dispose of the linkMasterFile
                    linkMaster.Release();
                }
                
                //
                // Step 6: Go through the new free space and send it to dedup
                // 
                this.ReadFreeSpaceAndUntrackFromDedupService(freeSpaceFileSite, dedupService);

                //
                // Cleanup Step 7: Delete Interim Link Merge from the store.  These will only
                // contain the data store as we have cleaned them up along the way.
                // 
                //Note: You cannot delete these untill we've generated the Free Space
                if(interimLinkMerging.Any())
                {
                    // Tracks the deletion
                    store.UntrackFiles(interimLinkMerging);
                }        
                
                //
                // The object is unlocked in the finally block.
                //

                //
                // Step 8 - Upload the LinkMaster object (will overwrite the only other one), 
                //
                Tracer.Info("Uploading LinkMaster.", this);
                // FileShare.None makes sure nothing writes to the temp LinkMaster while it is
                // uploaded.
                using (FileStream hashedLinkMasterStream = new FileStream(mergeLinkMasterWithLinkMergesResult.TemporaryFileLocationPath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // Overwrite the previous value
                    store.PutFile(mergeLinkMasterWithLinkMergesResult, hashedLinkMasterStream, cancellationToken, false, () =>
                    {
                        this.operationService.HeartBeat();
                    });
                }

                //
                // Step 9: Upload the FreespaceDatabase
                //          
                Tracer.Info("Uploading Free Space Database.", this);
                this.UploadFreeSpace(freeSpaceFileSite, fileLocker, freeSpaceMetaData);

                //Note: previous versions of the Link Master and free space database will get filtered out by the
                // Verify Store Tool and eventually erased by Schedule(purge) in the managed operation.
                fileLocker.Release();
            }
            finally
            {
                fileLocker?.Dispose();
            }

            //
            // Cleanup Step 10: Delete our Link Merging for the RDF.
            //
            Tracer.Info("Deleting all linkMerging for the RDF.", this);
            // Runs after the lock is gone and after both uploads, so if cleanup fails earlier the
            // link merging files are kept for the next run.
            this.store.DeleteLinkMergingForRdf(restrictedRdfId);
            
            sw.Stop();
            Tracer.Info("Total Time for Retention cleanup on RDF: " + StringUtilities.FormatTimeSpanAsHumanReadable(sw.Elapsed), this);
            
            this.store.LogDataFolderFileList();
        }

        private void ReadFreeSpaceAndUntrackFromDedupService(FileDetails.FileSite freespaceFileSite, IDeduplicationService dedupService)
        {
            //
            // Step 6: We take the newly created free space database and send it to the deduplication manager.
            //
            try
            {
                // Reads the rebuilt free space database from the temp folder, not the uploaded
                // copy.
                using (FreeSpaceDatabase freeSpaceDatabase = new FreeSpaceDatabase(freespaceFileSite.TemporaryFileLocationPath))
                {
                    freeSpaceDatabase.Open();
                    var freeSpaceInterval = freeSpaceDatabase.GetAllFreeSpaceChunks(true);

                    List<LongInterval> list = new List<LongInterval>();

                    long numChunksInBatch = 0;
                    long totalChunkCount = 0;
                    // Time of the next progress log, moved forward one minute after each log.
                    var sw = DateTime.UtcNow + TimeSpan.FromMinutes(1);

                    long rawDataFileLength = freeSpaceDatabase.RawDataFileSize;

                    foreach (var fs in freeSpaceInterval)
                    {
                        list.Add(new LongInterval(fs.ChunkOffset, fs.ChunkLength));
                        numChunksInBatch++;

                        // The offset check flushes the batch at the end of the data file. Any
                        // chunks still in the list after the loop, without that match, are not
                        // sent.
                        if (numChunksInBatch == UntrackIntervalBatchSize || fs.ChunkOffset == rawDataFileLength)
                        {
                            totalChunkCount += numChunksInBatch;

                            //Note:  This method takes over 5 minutes to complete the first 2500 entries
                            var intervals = list.ToArray();
                            // Retries the same batch with no delay or limit until dedup accepts
                            // it.
                            while (!dedupService.UntrackBlocksByFreeSpace(this.restrictedRdfId, intervals))
                            {
                                //Should not timeout, must keep retrying with data store server
                                intervals = null;
                            }

                            if (DateTime.UtcNow >= sw)
                            {
                                Tracer.Info($"Progress: Sent {totalChunkCount} total chunks so far)", this);
                                sw = DateTime.UtcNow + TimeSpan.FromMinutes(1);
                            }

                            numChunksInBatch = 0;
                            list.Clear();
                        }
                    }

                    //Note: This will not prevent the async calls to the data store to continue within the process
                    //after this wait occurs
                    while (!dedupService.UntrackBlocksByFreeSpaceComplete())
                    {
                        // This will wait asynchronously
                    }
                    Tracer.Info($"Total Chunks sent: {totalChunkCount}", this);
                }
            }
            finally
            {
                // Dedup state is saved even when untracking throws partway through.
                dedupService.SaveData();
            }
        }

        /// <summary>
        /// Timer callback that sends a heartbeat. KeepAliveInProgress skips a tick while the
        /// previous heartbeat is still running.
        /// </summary>
        private void StoreSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            Tracer.Info("Processing StoreSessionKeepAliveElapsedEvent", this);
            if (this.KeepAliveInProgress)
            {
                Tracer.Info("Keep alive already in progress", this);
                return;
            }

            this.KeepAliveInProgress = true;
            try
            {
                this.operationService?.HeartBeat();
            }
            catch (Exception e)
            {
                Tracer.Fatal("Store session heartbeat failed", e, this);
                // After a heartbeat fails the timer is stopped, so no more heartbeats are sent for
                // this session.
                this.StoreSessionKeepAliveTimer?.Stop();
                throw;
            }
            finally
            {
                this.KeepAliveInProgress = false;
            }
        }
    }
}
