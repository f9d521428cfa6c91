using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Globalization;
using System.IO;


using Lannoto.Base.Utilities.Queues;
using Lannoto.Base.IO;

using Lannoto.Providers.V6DT.Databases;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;

using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Providers.V6DT.Paging;

namespace Lannoto.Providers.V6DT.Filters
{
    /// <summary>
    /// Filter used by Local RD during restores and FLR. On a conceptual level, this filter is operated by the 
    /// Reader task and it reads original extents from RestoreDB, find them in the backup files and deposits
    /// them into the output queue (same queue from where FLR filter gets/copies the output)
    /// </summary>
    internal class OnePassFilter : ReaderFilter
    {
        long realTotalBytesRead = 0;
        long theoreticalTotalBytesRead = 0;

        /// <summary>
        /// 2022-03-04
        /// Queue used to pass Restore database entries from the DB search thread (see <see cref="SearchDbMethod"/> method) to the 
        /// thread used by this filter to actually retrieve the data from backup files and submit them to the filter output queue (<see cref="OutQueue"/>).
        /// </summary>
        protected BlockingQueue<Databases.Descriptors.Table.RestoreLookup> DbQueue;

        /// <summary>
        /// 2022-03-04
        /// Contains a <see cref="StreamWrapper"/> object for every timestamp that is required by the subject restore operation.
        /// </summary>
        protected List<StreamWrapper> StreamWrapperList;

        /// <summary>
        /// 2022-03-04
        /// If an exception occurs in the DB search thread, it is placed into this object and then re-raised in the thread that
        /// submits data to the filter output queue.  The re-raised exception will therefore be within an execution flow that can
        /// be handled by the data provider.
        /// </summary>
        protected System.Exception DbQueueResult;

        /// <summary>
        /// 2022-03-04
        /// The DB search thread itself.
        /// </summary>
        protected System.Threading.Thread SearchDbThread;

        /// <summary>
        /// 2022-03-04
        /// ActiveExtents database is used to load entries that are currently being modified into memory so that when
        /// the DB search thread gets to them, it doesn't attempt to retrieve the data from ActiveSignatureDb.
        /// This should only be read by the DB search thread.
        /// </summary>
        protected Databases.ActiveExtents ActiveExtents;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="processDescriptor">Descriptor info for process</param>
        /// <param name="pipeDescriptor">Descriptor info for pipe</param>
        public OnePassFilter(
            ProcessDescriptor processDescriptor,
            Pipes.PipeDescriptor pipeDescriptor
        ) : base(processDescriptor, pipeDescriptor) { }

        /// <summary>
        /// Do what's necessary at start of filter job
        /// </summary>
        public override void Initialize()
        {
            StreamWrapperList = new List<StreamWrapper>();
            FilterTrace(MethodInfo.GetCurrentMethod().Name, $"Initialised one pass filter.");

            // Server-side WCF runs look for the extents database under the offsite temp folder,
            // all others under the source temp folder.
            string extentsDbPath = ProcessDescriptor.WcfOptions is not null && ProcessDescriptor.WcfOptions.ServerSide ? ProcessDescriptor.FileNames.Offsite.TempFolder.ExtentsDb : ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb;
            if (FileOp.Exists(extentsDbPath))
            {
                FilterTrace(MethodInfo.GetCurrentMethod().Name, $"Extents DB exists, opening {extentsDbPath}");
                ActiveExtents = new Databases.ActiveExtents(
                    databasePath: extentsDbPath,
                    logProvider: ProcessDescriptor.LogProvider
                );
                ActiveExtents.Open(true);
            }
            else
            {
                FilterTrace(MethodInfo.GetCurrentMethod().Name, $"Extents DB {extentsDbPath} does not exist");
                // A null ActiveExtents tells DoWork to read every entry rather than filter by
                // active extents.
                ActiveExtents = null;
            }
        }

        /// <summary>
        /// Cleanup
        /// </summary>
        internal override void Cleanup()
        {
            FilterTrace(MethodInfo.GetCurrentMethod().Name, "Entered filter cleanup...");

            if (StreamWrapperList != null)
            {
                foreach (StreamWrapper sw in StreamWrapperList)
                {
                    sw.Dispose();
                }
            }

            try
            {
                if (SearchDbThread != null)
                {
                    // The search thread may still be blocked on a full queue when the filter is
                    // torn down early, so it is aborted; a failure to abort is only traced so the
                    // extents database is still disposed.
                    if (SearchDbThread.ThreadState == System.Threading.ThreadState.Running || SearchDbThread.IsAlive)
                    {
                        SearchDbThread.Abort();
                    }
                }
            }
            catch (Exception ex)
            {
                FilterTrace(MethodInfo.GetCurrentMethod().Name, "Exception during OnePassFilterCleanup - Cannot abort search DB thread", ex);
            }

            if (ActiveExtents != null)
            {
                FilterTrace(MethodInfo.GetCurrentMethod().Name, "Cleanup Extents DB");
                ActiveExtents.Dispose();
            }

            FilterTrace(MethodInfo.GetCurrentMethod().Name, "Cleanup complete.");
        }

        /// <summary>
        /// A sanity check that is performed on sizes of the backup content vs the general information in the restoredb.  This method is called by the restore db search thread.  This method will be called for local RD restores, local RD FLR and local RD sandbox - all places that the c# filter is used.
        /// </summary>
        /// <param name="timeStampString">The client timestamp that is selected for the restore</param>
        /// <param name="latestTimestampString">This will generally be the timestamp that is specified in the versions or options files header, i.e. the new latest timestamp</param>
        /// <param name="restoreDatabase">Open restore database</param>
        /// <param name="signatureDatabase">Optional signature database - not supplied when called for clients, supplied when called for RD</param>
        /// <exception cref="Exception"></exception>
        protected void CheckSizes(
            string timeStampString,
            string latestTimestampString,
            Databases.Restore restoreDatabase,
            Databases.Signature signatureDatabase = null
        )
        {
            string methodString = MethodInfo.GetCurrentMethod().Name;
            //2021-09-21 - For RD, we go straight to T/DTs, not the Database folder, so ProcessType will always be LocalRd
            string backupFilesBase = ProcessDescriptor.ProcessType == ProcessProperties.ProcessType.LocalRdRestore
                || ProcessDescriptor.ProcessType == ProcessProperties.ProcessType.LocalRdFileLevelRestore
                || ProcessDescriptor.ProcessType == ProcessProperties.ProcessType.LocalRdReadOnlySandbox
                ? ProcessDescriptor.FileNames.Primary.Main.PrimaryNoTs
                : ProcessDescriptor.FileNames.Offsite.Main.OffsiteNoTs;

            string latestPatchFilePath = BackupFileTypes.Delta_DataFile(backupFilesBase + ProcessDescriptor.TimestampProvider.GetDateTimeExtension(latestTimestampString, ""));

            RestoreFile latestRestoreFileEntry = restoreDatabase.GetRestoreFile(latestTimestampString);
            if (signatureDatabase is not null)
            {
                HashEntryMd51 latestSignatureDbEntry = signatureDatabase.GetLastEntry();
                // The last signature entry's offset plus length must equal the full plain size of
                // the latest timestamp; for example offset 1048064 with length 512 must match a
                // SizeFullPlain of 1048576.
                if (latestSignatureDbEntry.Offset + latestSignatureDbEntry.Length != latestRestoreFileEntry.SizeFullPlain)
                {
                    FilterTrace(
                        methodString,
                        $"Last entry in signature database and size of full plain file don't match: Full plain size = {latestRestoreFileEntry.SizeFullPlain}, DB size = {(latestSignatureDbEntry.Offset + latestSignatureDbEntry.Length).ToString(CultureInfo.InvariantCulture)}"
                    );
                    throw new Exception("ALTERR_DATA_FILTER_242");
                }

                bool serverSide = ProcessDescriptor.WcfOptions is not null && ProcessDescriptor.WcfOptions.ServerSide;

                //2021-10-01 - This is client side, so it's plaintext
                long latestPatchFileLength = Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(ProcessDescriptor.Treatments.RestoreTreatment) && !serverSide
                    ? FileOp.GetFileSize(latestPatchFilePath)
                    // So this is something encrypted and/or compressed, i.e. locally from a path (not WCF) or RD, so we use the paging stream wrapper
                    : PagingStream.GetOriginalFileLengthFromDataFile(latestPatchFilePath);

                if (latestRestoreFileEntry.SizeFullPlain != latestPatchFileLength)
                {
                    FilterTrace(
                        methodString,
                        $"Entry in restore database and size of full plain file (from file size or paging stream header) don't match: RestoreDbSize = {latestRestoreFileEntry.SizeFullPlain}, File size = {latestPatchFileLength}"
                    );
                    throw new Exception("ALTERR_DATA_FILTER_242");
                }
            }

            // A treated size mismatch is only traced and never stops the restore, unlike the plain
            // size checks above.
            if (FileOp.GetFileSize(latestPatchFilePath) != latestRestoreFileEntry.SizeFullTreated)
            {
                FilterTrace(
                    methodString,
                    $"Treated size in restore database and size of treated file don't match: Full plain size = {FileOp.GetFileSize(ProcessDescriptor.FileNames.Primary.Main.PrimaryTs)}, DB size = {latestRestoreFileEntry.SizeFullTreated}"
                );
            }

            //Check patch file sizes
            if (latestTimestampString != timeStampString)
            {
                // Walks from the chosen timestamp up to the latest one; each delta file named
                // after the current timestamp must match the treated delta size recorded on the
                // next newer entry. The loop assumes the chosen timestamp is older than the latest
                // and that the chain reaches it.
                var currentTimestampString = timeStampString;
                string nextTimestampString;
                do
                {
                    var nextLatestTimestamp = restoreDatabase.GetNextNewerTimeStamp(currentTimestampString);
                    nextTimestampString = ProcessDescriptor.TimestampProvider.GetDateTimeExtension(nextLatestTimestamp).Substring(1);
                    var nextRestoreEntry = restoreDatabase.GetRestoreFile(nextTimestampString);
                    var patchFile = Contracts.Data.DataTransfer.BackupFileTypes.Delta_DataFile($"{backupFilesBase}{ProcessDescriptor.TimestampProvider.GetDateTimeExtension(currentTimestampString, "")}");
                    if (nextRestoreEntry.SizeDeltaFileTreated != FileOp.GetFileSize(patchFile))
                    {
                        FilterTrace(
                            methodString,
                            $"SIZE OF DELTA FILE: {patchFile}\r\nDOES NOT MATCH SIZE IN RESTORE DB: size in db = {nextRestoreEntry.SizeDeltaFileTreated}, size of file = {FileOp.GetFileSize(patchFile)}"
                        );
                        throw new Exception("ALTERR_DATA_FILTER_414");
                    }
                    currentTimestampString = nextTimestampString;
                } while (nextTimestampString != latestTimestampString);
            }
        }

        /// <summary>
        /// The thread function for DB search, retrieving Restore database entries and enqueing them to <see cref="DbQueue"/> which is then emptied by the thread in <see cref="DoWork"/>.
        /// </summary>
        void SearchDbMethod()
        {
            string methodString = MethodInfo.GetCurrentMethod().Name;
            FilterTrace(methodString, "Starting DB search thread");
            try
            {
                string restoreDbPath = ProcessDescriptor.ProcessType == ProcessProperties.ProcessType.LocalRdRestore
                    ? ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb
                    : ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb;

                using (Databases.Restore restoreDb = new Databases.Restore(restoreDbPath, ProcessDescriptor.TimestampProvider))
                {
                    restoreDb.Open(true);
                    // Without both timestamps the thread returns early; the finally block still
                    // closes the queue, so DoWork ends with nothing restored.
                    if (!ProcessDescriptor.Timestamps.VersionTimestamp.HasValue || !ProcessDescriptor.InternalTimestamps.RestoreLatestTimestamp.HasValue)
                    {
                        return; //2022-03-25: No RAPAT?
                    }

                    string timestampString = ProcessDescriptor.TimestampProvider.GetDateTimeExtension(ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1);
                    string latestTimestampString = ProcessDescriptor.TimestampProvider.GetDateTimeExtension(ProcessDescriptor.InternalTimestamps.RestoreLatestTimestamp.Value).Substring(1);

                    long maxOffset = restoreDb.GetOriginalFileSize(timestampString);
                    FilterTrace("DoWork", "Original File Size = " + maxOffset.ToString());

                    // The maximum offset is set before the block query so that entries are limited
                    // to the size of the original file at the chosen timestamp.
                    restoreDb.SetMaxOffset(maxOffset);

                    CheckSizes(timestampString, latestTimestampString, restoreDb);

                    foreach (object returnedEntry in restoreDb.OnePassRestoreBlocks(timestampString, latestTimestampString))
                    {
                        DbQueue.Enqueue(returnedEntry as RestoreLookup);

                        // Checked after each enqueue so the thread stops producing once the reader
                        // is abandoned or aborted; the finally block closes the queue either way.
                        if (AbandonReaderFilter || ProcessDescriptor.Control.Abort)
                        {
                            break;
                        }
                    }

                    FilterTrace("DoWork", "Completed OnePassRestore loop");
                }
            }
            catch (Exception ex)
            {
                DbQueueResult = ex;
            }
            finally
            {
                DbQueue.Close();
                FilterTrace(methodString, "Exiting DB search thread");
            }
        }

        /// <summary>
        /// Used by the restore process to show progress of a restore
        /// </summary>
        /// <returns>Number of bytes processed so far</returns>
        public override long GetProgress()
        {
            if (!PipeDescriptor.ProgressTheoreticalBytes)
            {
                return realTotalBytesRead;
            }

            // Theoretical progress counts original (plain) lengths, real progress counts treated
            // lengths read from backup files.
            return theoreticalTotalBytesRead;
        }

        /// <summary>
        /// This method does the actual work that is delegated by the main Filter class "Do" loop.
        /// </summary>
        /// <returns>Nothing (0)</returns>
        protected override int DoWork()
        {
            // The bound of 64 limits how many restore database entries the search thread can get
            // ahead of this loop, so it blocks instead of buffering the whole block list in
            // memory.
            DbQueue = new BlockingQueue<RestoreLookup>(64);
            SearchDbThread = new Thread(new ThreadStart(SearchDbMethod)) { IsBackground = true, Name = "SearchDBThread", Priority = ThreadPriority.Lowest };
            SearchDbThread.Start();

            RestoreLookup returnedEntry;

            // A null from Dequeue ends the loop; it only comes once the search thread has closed
            // the queue in its finally block, whether it finished, stopped early or failed.
            while ((returnedEntry = DbQueue.Dequeue()) != null)
            {
                // When an extents database is open, only entries whose original offset is active
                // are read from backup files; inactive ones are counted toward progress and
                // skipped. Without an extents database every entry is read.
                if (ActiveExtents is not null && !ActiveExtents.IsExtentActive(returnedEntry.OrigOffset))
                {
                    realTotalBytesRead += returnedEntry.TreatedLength;
                    theoreticalTotalBytesRead += returnedEntry.OrigLength;
                    continue;
                }

                // One stream wrapper is kept per backup timestamp and reused for every later block
                // from that timestamp; all of them are disposed in Cleanup.
                StreamWrapper streamWrapper = StreamWrapperList.FirstOrDefault(thisWrapper => thisWrapper.Timestamp == returnedEntry.TimeStamp);
                if (streamWrapper is null)
                {
                    FilterTrace("DoWork", "Opening timestamp stream for restore: " + returnedEntry.TimeStamp);
                    streamWrapper = new StreamWrapper(returnedEntry.TimeStamp, ProcessDescriptor);
                    StreamWrapperList.Add(streamWrapper);
                }

                OutQueue.Enqueue(streamWrapper.GetBlock(returnedEntry));
                realTotalBytesRead += returnedEntry.TreatedLength;
                theoreticalTotalBytesRead += returnedEntry.OrigLength;

                // The block just read is queued before the abort check, so an abort stops the
                // restore after at most one more block.
                if (ProcessDescriptor.Control.Abort)
                {
                    throw new OperationCanceledException("ABORTED");
                }

                if (AbandonReaderFilter)
                {
                    break;
                }
            }

            FilterTrace("DoWork", "Exited restore loop");

            // The search thread's exception is checked only after the queue drains, because the
            // thread closes the queue on failure and the loop then ends normally; rethrowing here
            // moves the failure onto this thread where the provider can handle it.
            if (DbQueueResult is not null)
            {
                throw new Exception("ALTERR_DATA_FILTER_717|^|" + PipeDescriptor.FilesToOpen.Source, DbQueueResult);
            }

            // By now the queue is closed, so the search thread should be in its finally block; a
            // thread still alive after one second is treated as a failure instead of being left
            // running.
            if (!SearchDbThread.Join(1000))
            {
                throw new Exception("ALTERR_DATA_FILTER_718|^|" + PipeDescriptor.FilesToOpen.Source);
            }

            BreakLoop = true;

            return 0;
        }
    }
}
