using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Lannoto.Base.Utilities.Queues;
using Lannoto.Providers.V6DT.Databases;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;
using Lannoto.Providers.V6DT.Paging;

namespace Lannoto.Providers.V6DT.Filters
{
    /// <summary>
    /// Sandbox variant: each block is followed by a 1024-byte trailer holding its verification
    /// hashes and original offset.
    /// </summary>
    internal class OnePassFilterSandbox : OnePassFilter
    {
        /// <summary>
        /// These counters hide the base class fields, so GetProgress below has to be overridden to
        /// report them.
        /// </summary>
        long realTotalBytesRead = 0;
        long theoreticalTotalBytesRead = 0;

        /// <summary>
        /// 2022-03-04
        /// Queue used to pass Restore database entries from the DB search thread (see <see cref="SearchDbMethod"/> method) to the 
        /// thread used by this filter to actually retrieve the data from backup files and submit them to the filter output queue (<see cref="OutQueue"/>).
        /// </summary>
        BlockingQueue<Databases.Descriptors.Table.RestoreLookup> dbQueue;

        /// <summary>
        /// 2022-03-04
        /// If an exception occurs in the DB search thread, it is placed into this object and then re-raised in the thread that
        /// submits data to the filter output queue.  The re-raised exception will therefore be within an execution flow that can
        /// be handled by the data provider.
        /// </summary>
        System.Exception dbQueueResult;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="processDescriptor">Descriptor info for process</param>
        /// <param name="pipeDescriptor">Descriptor info for pipe</param>
        public OnePassFilterSandbox(
            ProcessDescriptor processDescriptor,
            Pipes.PipeDescriptor pipeDescriptor
        ) : base(processDescriptor, pipeDescriptor) { }

        /// <summary>
        /// The thread function for DB search, retrieving Restore database entries and enqueing them to <see cref="dbQueue"/> which is then emptied by the thread in <see cref="DoWork"/>.
        /// </summary>
        void SearchDbMethod()
        {
            string methodString = MethodInfo.GetCurrentMethod().Name;
            FilterTrace(methodString, "Starting DB search thread");
            try
            {
                //For sandbox, the database are always in the T
                string restoreDbPath = ProcessDescriptor.ProcessType == ProcessProperties.ProcessType.LocalRdRestore || ProcessDescriptor.ProcessType == ProcessProperties.ProcessType.LocalRdReadOnlySandbox
                    ? ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb
                    : ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb;

                // The signature database is opened first because CheckSizes uses it to compare its
                // last entry with the full plain size.
                using (Databases.Signature signatureDb = new Databases.Signature(ProcessDescriptor.ProcessType == ProcessProperties.ProcessType.LocalRdRestore || ProcessDescriptor.ProcessType == ProcessProperties.ProcessType.LocalRdReadOnlySandbox
                    ? ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed
                    : ProcessDescriptor.FileNames.Offsite.TempFolder.SignatureDbSeedForRestoreDb))
                {
                    signatureDb.Open(true);
                    using (Databases.Restore restoreDb = new Databases.Restore(restoreDbPath, ProcessDescriptor.TimestampProvider))
                    {
                        restoreDb.Open(true);
                        if (!ProcessDescriptor.Timestamps.VersionTimestamp.HasValue || !ProcessDescriptor.InternalTimestamps.RestoreLatestTimestamp.HasValue)
                        {
                            return; //2022-03-25: No RAPAT?
                        }

                        string timestampString = ProcessDescriptor.TimestampProvider.GetDateTimeExtension(ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1);
                        string latestTimestampString = ProcessDescriptor.TimestampProvider.GetDateTimeExtension(ProcessDescriptor.InternalTimestamps.RestoreLatestTimestamp.Value).Substring(1);

                        long maxOffset = restoreDb.GetOriginalFileSize(timestampString);
                        FilterTrace("DoWork", "Original File Size = " + maxOffset.ToString());

                        restoreDb.SetMaxOffset(maxOffset);

                        CheckSizes(timestampString, latestTimestampString, restoreDb, signatureDb);

                        foreach (object returnedObject in restoreDb.OnePassRestoreBlocks(timestampString, latestTimestampString, getHashes: true))
                        {
                            RestoreLookup returnedEntry = returnedObject as RestoreLookup;
                            // Hashes are looked up in the signature database only when the restore
                            // database returned neither hash for this entry.
                            if (returnedEntry is not null && string.IsNullOrEmpty(returnedEntry.PlainHash) && string.IsNullOrEmpty(returnedEntry.TreatedHash))
                            {
                                signatureDb.GetVerificationHashesForOffSet(returnedEntry.OrigOffset, out returnedEntry.PlainHash, out returnedEntry.TreatedHash);
                            }

                            dbQueue.Enqueue(returnedEntry);

                            if (AbandonReaderFilter || ProcessDescriptor.Control.Abort)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                dbQueueResult = ex;
            }
            finally
            {
                dbQueue.Close();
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

            return theoreticalTotalBytesRead;
        }

        /// <summary>
        /// This method does the actual work that is delegated by the main Filter class "Do" loop.
        /// </summary>
        /// <returns>Nothing (0)</returns>
        protected override int DoWork()
        {
            dbQueue = new BlockingQueue<RestoreLookup>(64);
            SearchDbThread = new Thread(new ThreadStart(SearchDbMethod)) { IsBackground = true, Name = "SearchDBThread", Priority = ThreadPriority.Lowest };
            SearchDbThread.Start();

            RestoreLookup returnedEntry;

            while ((returnedEntry = dbQueue.Dequeue()) is not null)
            {
                if (ActiveExtents is not null && !ActiveExtents.IsExtentActive(returnedEntry.OrigOffset))
                {
                    realTotalBytesRead += returnedEntry.TreatedLength;
                    theoreticalTotalBytesRead += returnedEntry.OrigLength;
                    continue;
                }

                StreamWrapper streamWrapper = StreamWrapperList.FirstOrDefault(thisWrapper => thisWrapper.Timestamp == returnedEntry.TimeStamp);
                if (streamWrapper is null)
                {
                    FilterTrace("DoWork", "Opening timestamp stream for restore: " + returnedEntry.TimeStamp);
                    streamWrapper = new StreamWrapper(returnedEntry.TimeStamp, ProcessDescriptor);
                    StreamWrapperList.Add(streamWrapper);
                }

                byte[] output = streamWrapper.GetBlock(returnedEntry);
                // Trailer layout, relative to its start: plain hash length at 0 and its UTF-8
                // bytes from 4; treated hash length at 512 and its bytes from 516; original offset
                // in the last 8 bytes. Each hash must fit in 508 bytes (500 for the treated hash,
                // since it ends where the offset begins) or it overwrites the next field or
                // overflows the buffer.
                byte[] sendOutput = new byte[output.Length + 1024];
                Buffer.BlockCopy(output, 0, sendOutput, 0, output.Length);

                // The written length is the hash string's character count, which equals its UTF-8
                // byte count only for ASCII text.
                byte[] inBytes = BitConverter.GetBytes(returnedEntry.PlainHash.Length);

                byte[] stringBytes = System.Text.Encoding.UTF8.GetBytes(returnedEntry.PlainHash);
                Buffer.BlockCopy(inBytes, 0, sendOutput, sendOutput.Length - 1024, 4);
                Buffer.BlockCopy(stringBytes, 0, sendOutput, sendOutput.Length - 1020, stringBytes.Length);

                inBytes = BitConverter.GetBytes(returnedEntry.TreatedHash.Length);
                stringBytes = System.Text.Encoding.UTF8.GetBytes(returnedEntry.TreatedHash);
                Buffer.BlockCopy(inBytes, 0, sendOutput, sendOutput.Length - 512, 4);
                Buffer.BlockCopy(stringBytes, 0, sendOutput, sendOutput.Length - 508, stringBytes.Length);

                byte[] offsetBytes = BitConverter.GetBytes(returnedEntry.OrigOffset);
                Buffer.BlockCopy(offsetBytes, 0, sendOutput, sendOutput.Length - 8, 8);
                OutQueue.Enqueue(sendOutput);
                realTotalBytesRead += returnedEntry.TreatedLength;
                theoreticalTotalBytesRead += returnedEntry.OrigLength;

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

            // Rethrown only after the queue drains, since the search thread closes the queue when
            // it fails.
            if (dbQueueResult is not null)
            {
                throw new System.Exception("ALTERR_DATA_FILTER_719|^|" + PipeDescriptor.FilesToOpen.Source, dbQueueResult);
            }

            if (!SearchDbThread.Join(1000))
            {
                throw new System.Exception("ALTERR_DATA_FILTER_720|^|" + PipeDescriptor.FilesToOpen.Source);
            }

            BreakLoop = true;

            return 0;
        }
    }
}
