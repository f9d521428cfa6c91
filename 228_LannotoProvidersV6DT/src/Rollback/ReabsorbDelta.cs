/*
 * Restores a full file to its state at a given timestamp by replaying a delta data file, whose
 * blocks are listed in a delta database, back into that file. Run reads the original file size for
 * the timestamp from a restore database and, when a paging file is given, clears paging blocks
 * first. It then starts a reader thread and a writer thread that share a queue of byte buffers.
 * The reader queues each block's data with its original offset and length appended, and the writer
 * strips those off and writes the block either through a paging stream or directly at its offset.
 * Run polls both threads, turns any thread failure into a wrapped exception, waits for or aborts
 * the threads, and after a successful paging run copies the paging file back.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Base.Utilities.Queues;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.V6DT.Databases;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;
using Lannoto.Providers.V6DT.Paging;
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Lannoto.Providers.V6DT.Rollback
{
    internal class ReabsorbDelta
    {
        /// <summary>
        /// Lets Run tell whether each worker thread actually got going, by checking for Unstarted
        /// one second after starting them.
        /// </summary>
        private enum ThreadStatus
        {
            Unstarted,
            Running,
            Completed
        }

        private Thread readThread;
        private Thread writeThread;
        /// <summary>
        /// The worker threads store the exceptions they catch here instead of letting them escape
        /// the thread, and Run reads them after the thread ends to decide which error to raise.
        /// </summary>
        private Exception readResult;
        private Exception writeResult;
        private ThreadStatus readStatus;
        private ThreadStatus writeStatus;
        /// <summary>
        /// Inputs for the worker threads, copied from Run's arguments before the threads start,
        /// because the thread methods take no parameters.
        /// </summary>
        private string threadFullFile;
        private string threadDeltaFile;
        private string threadDbFile;
        private string threadPagingFile;
        /// <summary>
        /// Carries each block from reader to writer. It is created fresh in each Run and cleared in
        /// Run's finally.
        /// </summary>
        private BlockingQueue<byte[]> dataQueue;
        /// <summary>
        /// Size of the original file at the restore timestamp. The reader stops at the first entry
        /// whose original offset reaches it, the direct writer sets the file length to it, and
        /// paging mode deletes blocks beyond it.
        /// </summary>
        private long readMaximum;
        /// <summary>
        /// Volatile because Run sets it on its own thread while both worker loops poll it before
        /// each iteration.
        /// </summary>
        private volatile bool abortThreads;
        private readonly string verificationDb;
        private readonly ILogProvider logger;
        private readonly IPathTimestampProvider timestampProvider;
        private readonly string temporaryFolder;

        /// <summary>
        /// verificationDb and temporaryFolder are used only when a paging file is copied back at
        /// the end of Run.
        /// </summary>
        public ReabsorbDelta(string verificationDb, string temporaryFolder, IPathTimestampProvider timestampProvider, ILogProvider logger)
        {
            this.verificationDb = verificationDb;            
            this.logger = logger;
            this.timestampProvider = timestampProvider;
            this.temporaryFolder = temporaryFolder;
        }

        /// <summary>
        /// Passes the exception through only when one is given, so plain messages use the
        /// two-argument trace overload.
        /// </summary>
        private void Log(string methodName, string message, Exception ex = null)
        {
            if (ex == null)
            {
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), methodName), message);
            }
            else
            {
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), methodName), message, ex);
            }
        }

        /// <summary>
        /// Runs on readThread. It walks the delta database entries in order, reads each entry's
        /// TreatedLength bytes sequentially from the delta data file, and queues them with a
        /// 12-byte trailer. Any failure is stored in readResult rather than thrown.
        /// </summary>
        private void ReadThreadMethod()
        {
            string mb = MethodBase.GetCurrentMethod().Name;

            // Control statement around method body ensures that elements are
            // free from losing reference as soon as possible.
            try
            {
                readStatus = ThreadStatus.Running;

                using (Delta thisDb = new Delta(threadDbFile))
                {
                    thisDb.Open(true);                

                    // The tail entry can carry a different original length for the block at its
                    // offset, and the loop below uses that length in place of the entry's own.
                    var tailEntry = thisDb.GetTailEntry();
                    var dStream = new AltFileStream(threadDeltaFile, AltFileStream.OpenMode.Read, logger, null);
                    Log(mb, "Opened stream of length: " + dStream.Length.ToString());

                    try
                    {
                        long currentOffset = 0;
                        while (!abortThreads)
                        {
                            var deltaEntry = thisDb.GetNextEntry() as DeltaEntry;
                            // Running out of entries is an error. The database must end with an
                            // entry whose original offset is -1 or at least readMaximum, which is
                            // the normal way out of the loop.
                            if (deltaEntry == null)
                            {
                                throw new Exception("ALTERR_ROLLBACK_302");
                            }

                            if (deltaEntry.OrigOffset == -1 || deltaEntry.OrigOffset >= readMaximum)
                            {
                                Log(mb, "Breaking read thread because found orig offset of " + deltaEntry.OrigOffset.ToString());
                                break;
                            }

                            // The delta file is read strictly in order with no seeking, so each
                            // entry's TreatedOffset must equal the total of the lengths already
                            // read. For example, after blocks of 4096 and 512 bytes the next entry
                            // must start at 4608.
                            if (currentOffset != deltaEntry.TreatedOffset)
                            {
                                Log(mb, "Breaking read thread because currentOffset of " + currentOffset.ToString() + " does not match database treated offset of " + deltaEntry.TreatedOffset.ToString());
                                throw new Exception("ALTERR_ROLLBACK_125");
                            }

                            int realOrigLength = deltaEntry.OrigLength;
                            if (deltaEntry.OrigOffset == tailEntry.OrigOffset)
                            {
                                realOrigLength = tailEntry.OrigLength;
                            }

                            // Room for the block data plus an 8-byte long original offset and a
                            // 4-byte int original length. For a 4096-byte block the buffer is 4108
                            // bytes, with the offset at 4096..4103 and the length at 4104..4107.
                            byte[] buffer = new byte[deltaEntry.TreatedLength + 12];
                            int bytesRead = dStream.Read(buffer, 0, deltaEntry.TreatedLength);
                            if (bytesRead != deltaEntry.TreatedLength)
                            {
                                Log(mb, "Read bytes: " + bytesRead.ToString() + ", expected: " + deltaEntry.TreatedLength.ToString());
                                throw new Exception("ALTERR_ROLLBACK_122");
                            }

                            currentOffset += bytesRead;

                            byte[] origOffsetByteArray = BitConverter.GetBytes(deltaEntry.OrigOffset);
                            byte[] origLengthByteArray = BitConverter.GetBytes(realOrigLength);

                            Buffer.BlockCopy(origOffsetByteArray, 0, buffer, deltaEntry.TreatedLength, origOffsetByteArray.Length);
                            Buffer.BlockCopy(origLengthByteArray, 0,
                                             buffer, deltaEntry.TreatedLength + origOffsetByteArray.Length,
                                             origLengthByteArray.Length);

                            // Hands the buffer over to the writer. The reader allocates a new
                            // buffer for every entry, so it never touches a queued buffer again.
                            dataQueue.Enqueue(buffer);
                        }

                        Log(mb, "Exited read thread loop");
                    }
                    finally
                    {
                        // Closing the queue here, on success or failure, gives the writer its end
                        // of data, because its loop stops when Dequeue returns null.
                        dataQueue.Close();
                        dStream.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Log(mb, "Exception in read thread");
                readResult = ex;                
            }
            // We need to make sure that the ending log message and the status update
            // are always executed.
            finally
            {
                Log(mb, "Exited read thread");
                readStatus = ThreadStatus.Completed;
            }
        }

        /// <summary>
        /// Runs on writeThread. It takes buffers off the queue until it gets null, splits off the
        /// 12-byte trailer, and writes the data either as paging blocks or at its original offset
        /// in the full file. Failures are stored in writeResult.
        /// </summary>
        private void WriteThreadMethod()
        {
            string messageBase = MethodBase.GetCurrentMethod().Name;
            bool pagingMode = false;

            try
            {
                writeStatus = ThreadStatus.Running;

                long currentOffset = 0;
                AltFileStream fileStream;
                PagingStream pagingStream = null;

                // An empty paging file name selects direct writing to the full file. Otherwise
                // blocks go through a paging stream over the same file.
                if (threadPagingFile != "")
                {
                    pagingMode = true;
                    fileStream = new PagingStream(new PagingStreamConfiguration(threadPagingFile, false, false, true), new CacheConfiguration(Array.Empty<Range>()), threadFullFile, logger, new StreamOptions { WriteThrough = true }, false);
                }
                else
                {
                    fileStream = new AltFileStream(threadFullFile, AltFileStream.OpenMode.Append, logger, new StreamOptions { WriteThrough = true});
                }

                try
                {
                    if (pagingMode)
                    {
                        pagingStream = fileStream as PagingStream;
                        pagingStream.BeginTransaction();
                        // In paging mode the target length is passed to the stream here, instead
                        // of being set by seeking and truncating as in the direct branch.
                        pagingStream.SetOriginalLength(readMaximum);
                    }

                    int transactionCount = 0;
                    while (!abortThreads)
                    {
                        byte[] buffer = dataQueue.Dequeue();
                        if (buffer == null)
                        {
                            Log(messageBase, "Breaking write queue");
                            break;
                        }

                        // We need to read the original offset and length from the end of the buffer

                        long origOffset = BitConverter.ToInt64(buffer, buffer.Length - 12);
                        // Both values are read at fixed distances from the end, matching the
                        // trailer the reader built with BitConverter in the same process: the long
                        // at Length-12 and the int at Length-4.
                        int origLength = BitConverter.ToInt32(buffer, buffer.Length - 4);

                        byte[] newBuffer = new byte[buffer.Length - 12];
                        Buffer.BlockCopy(buffer, 0, newBuffer, 0, buffer.Length - 12);

                        if (pagingMode)
                        {
                            pagingStream.WriteBlock(newBuffer, origOffset, origLength);
                            transactionCount++;

                            // Commits and reopens the transaction every 10000 blocks, so a large
                            // rollback is split into batches rather than one transaction.
                            if (transactionCount % 10000 == 0)
                            {
                                Log("DoWork", "Processing transaction: " + transactionCount.ToString());
                                pagingStream.EndTransaction(true);
                                pagingStream.BeginTransaction();
                            }
                        }
                        else
                        {
                            // Blocks can be sparse, so the stream is moved by a relative seek from
                            // the tracked position, and the returned position must equal the
                            // target. For example, from 8192 to an original offset of 16384 it
                            // seeks forward by 8192.
                            if (currentOffset != origOffset)
                            {
                                currentOffset = fileStream.Seek(origOffset - currentOffset, SeekOrigin.Current);
                                if (currentOffset != origOffset)
                                {
                                    Log(messageBase, "Breaking write thread because currentOffset of " + currentOffset.ToString() + " does not match required offset of " + origOffset.ToString());
                                    throw new Exception("ALTERR_ROLLBACK_124");
                                }
                            }

                            // Writes only the data part, leaving out the trailer, and advances the
                            // tracked position by the same amount.
                            fileStream.Write(buffer, 0, buffer.Length - 12);
                            currentOffset += buffer.Length - 12;
                        }
                    }

                    Log(messageBase, "Exited write thread loop");

                    // Only a direct write that was not aborted fixes the length. The final seek
                    // moves to readMaximum, which may be before or after the last written block,
                    // and end of file is then set there.
                    if (!abortThreads && !pagingMode)
                    {
                        if (currentOffset != readMaximum)
                        {
                            currentOffset = fileStream.Seek(readMaximum - currentOffset, SeekOrigin.Current);
                            if (currentOffset != readMaximum)
                            {
                                Log(messageBase, "Breaking write thread because currentOffset of " + currentOffset.ToString() + " does not match read maximum " + readMaximum.ToString());
                                throw new Exception("ALTERR_ROLLBACK_123");
                            }
                        }

                        Log(messageBase, "Setting end of file at offset: " + currentOffset.ToString());

                        // This updates the length of the target. Useful if we're adding blocks past the end of the original size.
                        FileOp.SetEndOfFile(fileStream.GetStreamHandle());
                    }

                    // Closes the last, possibly partial, batch of blocks. This is reached only if
                    // the loop finished without throwing.
                    if (pagingMode)
                    {
                        (fileStream as PagingStream).EndTransaction(false);
                    }
                }
                finally
                {
                    // Closed on both success and failure, so the file handle is released before
                    // the thread ends.
                    fileStream.Close();
                }

                Log(messageBase, "Exiting write thread");
            }
            catch (Exception ex)
            {
                Log(messageBase, "Exception in write thread");
                writeResult = ex;                
            }
            // We need to make sure that the ending log message and the status update
            // are always executed.
            finally
            {
                Log(messageBase, "Exited write thread");
                writeStatus = ThreadStatus.Completed;
            }
        }

        /// <summary>
        /// Used only in paging mode, before the threads start. It deletes the paging block at the
        /// original offset of every entry in the delta database, then any blocks past readMaximum,
        /// so the writer can put the delta blocks back in place. Failures are rethrown wrapped as
        /// ALTERR_ROLLBACK_300.
        /// </summary>
        private void DeletePagingBlocks()
        {
            PagingStream pagingStream = null;
            string messageBase = MethodBase.GetCurrentMethod().Name;

            Log(messageBase, "Deleting paging blocks");

            try
            {
                // Paging Stream is disposable, so we want to wrap this in a try/finally so we
                // don't lose it out of scope.
                pagingStream = new PagingStream(new PagingStreamConfiguration(threadPagingFile, false, false, true), new CacheConfiguration(Array.Empty<Range>()), threadFullFile, logger,
                    new StreamOptions { WriteThrough = true }, false);

                pagingStream.BeginTransaction();

                try
                {
                    int transactionCount = 0;
                    using (var thisDb = new Delta(threadDbFile))
                    {
                        thisDb.Open(true);

                        foreach (DeltaEntry deletionEntry in thisDb.LoopDelta())
                        {
                            // Because the count starts at 0, the first entry immediately commits
                            // and reopens the transaction begun above. After that a commit happens
                            // every 10000 deletions.
                            if (transactionCount % 10000 == 0)
                            {
                                Log(MethodBase.GetCurrentMethod().Name, "Processed: " + transactionCount.ToString() + " deletions. Deleting offset: " + deletionEntry.OrigOffset.ToString());
                                pagingStream.EndTransaction(true);
                                Log(MethodBase.GetCurrentMethod().Name, "Starting new transaction");
                                pagingStream.BeginTransaction();
                                Log(MethodBase.GetCurrentMethod().Name, "Done");
                            }

                            transactionCount++;
                            pagingStream.DeleteBlock(deletionEntry.OrigOffset, false);
                        }
                    }

                    // Removes blocks that lie beyond the original file size at the restore
                    // timestamp.
                    pagingStream.DeleteBlocksPastEndOfFile(readMaximum);
                }
                finally
                {
                    // Ends the open transaction even when a deletion throws, before the outer
                    // catch wraps the exception.
                    pagingStream.EndTransaction(false);
                }
            }
            catch (Exception ex)
            {
                Log(messageBase, "Exception when deleting paging blocks");
                throw new Exception("ALTERR_ROLLBACK_300", ex);
            }
            finally
            {
                try
                {
                    // A failure on close is only logged, so it does not replace the exception
                    // being thrown from the catch.
                    pagingStream?.Close();
                }
                catch (Exception ex)
                {
                    Log(messageBase, "Cannot close stream", ex);
                }
            }
        }

        /// <summary>
        /// Rolls fullFileName back to its state at timeStampToRestore. An empty pagingFile selects
        /// direct file writes; otherwise paging blocks are rewritten and the paging file is copied
        /// to compPagingDb afterwards. Every failure surfaces as an ALTERR_ROLLBACK_003 exception
        /// wrapping the specific error.
        /// </summary>
        public void Run(string fullFileName, string deltaDataFile, string deltaDbFile, string pagingFile, string restoreDbFile, string compPagingDb, string timeStampToRestore)
        {
            bool success = false;
            string messageBase = MethodBase.GetCurrentMethod().Name;

            try
            {
                Log(messageBase, "Entered ReAbsorb method:");
                Log(messageBase, "Full file = " + fullFileName);
                Log(messageBase, "Delta file = " + deltaDataFile);
                Log(messageBase, "Delta DB = " + deltaDbFile);
                Log(messageBase, "PagingFile = " + pagingFile);
                Log(messageBase, "Restore DB = " + restoreDbFile);
                Log(messageBase, "TimeStamp = " + timeStampToRestore);

                // Background threads, so a stuck worker does not keep the process alive.
                readThread = new Thread(ReadThreadMethod)
                {
                    Priority = ThreadPriority.BelowNormal,
                    IsBackground = true
                };

                writeThread = new Thread(WriteThreadMethod)
                {
                    Priority = ThreadPriority.BelowNormal,
                    IsBackground = true
                };

                // Clears results from an earlier Run on the same instance, because the branches
                // below treat null as success.
                readResult = writeResult = null;

                // All of these shared fields must be set before the threads start, because the
                // thread methods read them without any locking.
                dataQueue = new BlockingQueue<byte[]>(8);
                threadFullFile = fullFileName;
                threadDeltaFile = deltaDataFile;
                threadDbFile = deltaDbFile;
                threadPagingFile = pagingFile;

                // Restore object is disposable so we need to wrap it in a using.
                using (Restore dbRestore = new Restore(restoreDbFile, timestampProvider))
                {
                    dbRestore.Open(true);
                    Log(messageBase, "Checking read maximum value");
                    // Must be read before DeletePagingBlocks and before the threads start, since
                    // both depend on it.
                    readMaximum = dbRestore.GetOriginalFileSize(timeStampToRestore);
                    Log(messageBase, "Got read maximum value of " + readMaximum.ToString());
                }

                if (pagingFile != "")
                {
                    DeletePagingBlocks();
                }

                abortThreads = false;

                readThread.Start();
                writeThread.Start();

                // After one second each thread must have at least reached its first statement. If
                // either status is still Unstarted, the run fails with ALTERR_ROLLBACK_301.
                Thread.Sleep(1000);
                if (readStatus == ThreadStatus.Unstarted || writeStatus == ThreadStatus.Unstarted)
                {
                    throw new Exception("ALTERR_ROLLBACK_301");
                }

                Log(messageBase, "Threads started");

                // Polls until either thread ends. The branch below then decides by which one
                // stopped first and whether it left an exception.
                do
                {
                    Thread.Sleep(100);
                }
                while (readThread.IsAlive && writeThread.IsAlive);

                Log(messageBase, "Main wait loop exited");

                // Something is wrong if the reader thread has stopped but the write thread is still alive and the result is not an exception
                /// or the abort threads flag is true
                if (!readThread.IsAlive)
                {
                    // Reader thread has finished
                    Log(messageBase, "Reader is ready");

                    // A reader that ended without error has already closed the queue, so the
                    // writer drains the remaining buffers and stops on its own, and Run just waits
                    // for it.
                    if (readResult == null)
                    {
                        // Read thread has completed normally
                        Log(messageBase, "Reader is successful, waiting writer completion");

                        while (writeThread.IsAlive)
                        {
                            Thread.Sleep(10);
                        }

                        Log(messageBase, "Writer completed");

                        if (writeResult != null)
                        {
                            // Write thread pukes
                            Log(messageBase, "Writer failed with exception", writeResult);
                            throw new Exception("ALTERR_ROLLBACK_101", writeResult);
                        }

                        // Otherwise all is good and we can proceed
                    }
                    else
                    {
                        // Read thread pukes
                        Log(messageBase, "Reader is not successful");

                        // The reader's finally has already closed the queue, and the flag also
                        // stops the writer between buffers. After 60000 checks of 100 ms the
                        // writer is aborted.
                        abortThreads = true;

                        int loopCheck = 0;
                        while (writeThread.IsAlive)
                        {
                            Thread.Sleep(100);
                            if (loopCheck++ > 60000)
                            {
                                writeThread.Abort();
                            }
                        }

                        Log(messageBase, "Write thread also finished or stopped");

                        throw new Exception("ALTERR_ROLLBACK_102", readResult);
                    }
                }
                else
                {
                    // Write thread has finished
                    Log(messageBase, "Writer is ready or error");

                    // The writer ends normally only after a null from the queue, which comes once
                    // the reader has closed it, so the reader is waited for without a limit.
                    if (writeResult == null)
                    {
                        // Write thread has completed normally
                        Log(messageBase, "Writer is successful, waiting writer completion");

                        while (readThread.IsAlive)
                        {
                            Thread.Sleep(10);
                        }

                        Log(messageBase, "Reader completed");

                        if (readResult != null)
                        {
                            // Read thread pukes
                            Log(messageBase, "Reader failed with exception", readResult);
                            throw new Exception("ALTERR_ROLLBACK_103", readResult);
                        }

                        // Otherwise all is well and we can proceed
                    }
                    else
                    {
                        // Write thread pukes
                        Log(messageBase, "Writer is not successful");

                        // Setting the flag makes the reader leave its loop before its next entry,
                        // and the queue it feeds is closed as well.
                        abortThreads = true;
                        dataQueue.Close();

                        int loopCheck = 0;
                        while (readThread.IsAlive)
                        {
                            Thread.Sleep(10);
                            if (loopCheck++ > 60000)
                            {
                                readThread.Abort();
                            }
                        }

                        Log(messageBase, "Read thread also finished or stopped");

                        throw new Exception("ALTERR_ROLLBACK_104", writeResult);
                    }
                }

                Log(messageBase, "Exiting Reabsorb delta main block");

                success = true;
            }
            catch (Exception ex)
            {
                Log(messageBase, "Exception in ReabsorbDelta");
                throw new Exception("ALTERR_ROLLBACK_003", ex);
            }
            finally
            {
                try
                {
                    // Cleanup for every outcome, including an exception thrown before the threads
                    // started. Each thread gets up to 30000 checks of 10 ms before it is aborted.
                    if (readThread != null)
                    {
                        int loopCheck = 0;
                        Log(messageBase, "Checking reader thread");

                        while (readThread.IsAlive)
                        {
                            Thread.Sleep(10);
                            if (loopCheck++ > 30000)
                            {
                                Log(messageBase, "Aborting reader thread");
                                readThread.Abort();
                            }
                        }

                        Log(messageBase, "Reader thread no longer alive");
                    }

                    if (writeThread != null)
                    {
                        Log(messageBase, "Checking writer thread");
                        int loopCheck = 0;
                        while (writeThread.IsAlive)
                        {
                            Thread.Sleep(10);
                            if (loopCheck++ > 30000)
                            {
                                Log(messageBase, "Aborting writer thread");
                                writeThread.Abort();
                            }
                        }
                        Log(messageBase, "Writer thread no longer alive");
                    }
                }
                catch (Exception ex)
                {
                    Log(messageBase, "CANNOT ABORT THREADS", ex);
                }

                // The paging file is copied back only after a fully successful run. This happens
                // after the thread cleanup above, so the writer has already closed its paging
                // stream; no copy is made after a failure.
                if (pagingFile != "" & success)
                {
                    Log(messageBase, "Copying back paging file");
                    Transfer.PutDatabase(pagingFile, compPagingDb, verificationDb, temporaryFolder, logger, true);
                    Log(messageBase, "Copied back paging file");
                }

                // Drops the queue reference so the buffers it held are no longer reachable from
                // this instance.
                dataQueue = null;

                Log(messageBase, "Exiting Reabsorb method");
            }
        }
    }
}
