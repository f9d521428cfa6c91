/*
 * Serves file-level restore one block at a time: a caller passes original-file offsets to
 * FlrRequest, which packs each one into an 8-byte buffer on the filter's input queue, and each
 * DoWork call turns one such offset into its block data on the output queue. Initialize must run
 * first, since it opens the restore database and sets the timestamps and maximum offset that
 * DoWork reads. Stream wrappers are opened on first use, one per backup timestamp, and reused
 * across requests. Cleanup disposes them and the database. A -1 request closes the input queue,
 * which ends the DoWork loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

using Lannoto.Providers.V6DT.Databases;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;

using Lannoto.Contracts.Data.DataTransfer;

namespace Lannoto.Providers.V6DT.Filters
{
    internal class OnePassFilterFlr : ReaderFilter
    {
        /// <summary>
        /// Holds one wrapper per backup timestamp. DoWork looks a wrapper up by Timestamp and adds
        /// it on first use, and Cleanup disposes every one.
        /// </summary>
        private List<StreamWrapper> streamWrapperList;
        /// <summary>
        /// Set by the first -1 request, so later -1 requests do not close InQueue a second time.
        /// </summary>
        private bool closed = false;
        private Restore restoreDb;
        private string timestampString;
        private string latestTimestampString;
        /// <summary>
        /// Original file size at the version timestamp. DoWork rejects any requested offset above
        /// it.
        /// </summary>
        private long maxOffset;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="processDescriptor">Descriptor info for process</param>
        /// <param name="pipeDescriptor">Descriptor info for pipe</param>
        public OnePassFilterFlr(
            ProcessDescriptor processDescriptor,
            Pipes.PipeDescriptor pipeDescriptor
        ) : base(processDescriptor, pipeDescriptor) { }

        /// <summary>
        /// Do what's necessary at start of filter job
        /// </summary>
        public override void Initialize()
        {
            FilterTrace(MethodInfo.GetCurrentMethod().Name, "Initialising filter");

            streamWrapperList = new List<StreamWrapper>();

            string restoreDbPath = ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb;
            restoreDb = new Restore(
                databasePath: restoreDbPath,
                timestampProvider: ProcessDescriptor.TimestampProvider,
                logProvider: ProcessDescriptor.LogProvider
            );
            restoreDb.Open(true);
            // Returning here leaves both timestamp strings null and maxOffset at 0, so DoWork then
            // rejects any offset above 0.
            if (!ProcessDescriptor.Timestamps.VersionTimestamp.HasValue || !ProcessDescriptor.InternalTimestamps.RestoreLatestTimestamp.HasValue)
            {
                return; //2022-03-25: No RAPAT?
            }

            // Substring(1) drops the first character of the extension returned by
            // GetDateTimeExtension.
            timestampString = ProcessDescriptor.TimestampProvider.GetDateTimeExtension(ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1);
            latestTimestampString = ProcessDescriptor.TimestampProvider.GetDateTimeExtension(ProcessDescriptor.InternalTimestamps.RestoreLatestTimestamp.Value).Substring(1);

            FilterTrace("DoWork", "Timestamp = " + timestampString);
            FilterTrace("DoWork", "Latest timestamp = " + latestTimestampString);

            maxOffset = restoreDb.GetOriginalFileSize(timestampString);
            FilterTrace("DoWork", "Original File Size = " + maxOffset.ToString());

            restoreDb.SetMaxOffset(maxOffset);

            FilterTrace(MethodInfo.GetCurrentMethod().Name, "Initialised");
        }

        /// <summary>
        /// Cleanup
        /// </summary>
        internal override void Cleanup()
        {
            FilterTrace(MethodInfo.GetCurrentMethod().Name, "Entered filter cleanup...");

            if (streamWrapperList != null)
            {
                foreach (StreamWrapper sw in streamWrapperList)
                {
                    sw.Dispose();
                }
            }

            if (restoreDb != null)
            {
                restoreDb.Dispose();
            }

            FilterTrace(MethodInfo.GetCurrentMethod().Name, "Cleanup complete.");
        }

        public void FlrRequest(long origOffset)
        {
            // -1 marks the end of requests and is never enqueued as an offset.
            if (origOffset == -1)
            {
                if (!closed)
                {
                    closed = true;
                    InQueue.Close();
                }
            }
            else
            {
                // The offset is carried as BitConverter's 8 bytes in the machine's byte order, and
                // DoWork reads it back with BitConverter.ToInt64.
                InQueue.Enqueue(BitConverter.GetBytes(origOffset));
            }
        }

        /// <summary>
        /// This method does the actual work that is delegated by the main Filter class "Do" loop.
        /// </summary>
        /// <returns>Nothing (0)</returns>
        protected override int DoWork()
        {
            WorkingBuffer = InQueue.Dequeue();
            // A null buffer from InQueue ends the work loop by setting BreakLoop. FlrRequest
            // closes InQueue on a -1 request.
            if (null == WorkingBuffer)
            {
                FilterTrace("DoWork", "Exiting OnePassFilterFlr loop");
                BreakLoop = true;
                return 0;
            }

            // Every request enqueued by FlrRequest is exactly 8 bytes, so any other length is not
            // an encoded offset.
            if (WorkingBuffer.Length != 8)
            {
                throw new Exception("ALTERR_DATA_FILTER_721");
            }

            long origOffset = BitConverter.ToInt64(WorkingBuffer, 0);
            // The check is strictly greater-than. With maxOffset 1048576, an offset of 1048576
            // passes and 1048577 throws, and the error carries both values.
            if (origOffset > maxOffset)
            {
                throw new Exception("ALTERR_DATA_FILTER_722|^|" + origOffset.ToString() + "|^|" + maxOffset.ToString());
            }

            RestoreLookup restoreEntry = restoreDb.GetEntryForOffset(timestampString, latestTimestampString, origOffset);
            // The entry's timestamp picks the backup stream that holds the block. Reusing the
            // matching wrapper opens each timestamp's stream only once per filter run.
            StreamWrapper streamWrapper = streamWrapperList.FirstOrDefault(thisWrapper => thisWrapper.Timestamp == restoreEntry.TimeStamp);
            if (streamWrapper == null)
            {
                FilterTrace("DoWork", "Opening timestamp stream for restore: " + restoreEntry.TimeStamp);
                streamWrapper = new StreamWrapper(restoreEntry.TimeStamp, ProcessDescriptor);
                streamWrapperList.Add(streamWrapper);
            }

            // Each request yields exactly one output block, in the same order the offsets were
            // enqueued.
            byte[] output = streamWrapper.GetBlock(restoreEntry);
            OutQueue.Enqueue(output);

            return 0;
        }
    }
}
