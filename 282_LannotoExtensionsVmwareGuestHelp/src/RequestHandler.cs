/*
 * Coordinates a VSS shadow copy inside the guest by running two background threads and answering
 * each request with an ASCII or UTF-8 byte reply. TakeShadowCopy starts a listening thread that
 * blocks until the writer reports a freeze, then starts a shadow-copy thread that prepares and
 * makes the shadow of the local volumes. Both threads report through operationResult under
 * eventLock and wake the caller through processEvent. TakeShadowCopy answers "FREEZE" once the
 * listener reports the freeze, after flushing every local volume. ReleaseFreeze then lets the
 * shadow finish and returns its outcome, and BackupSuccess or BackupFailed completes the backup;
 * failure paths call CompleteBackup(false) when a snapshot exists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Lannoto;

namespace Lannoto.Extensions.VmwareGuestHelper
{
    /// <summary>
    /// Both threads are created once in the constructor, and a Thread can only be started once, so
    /// an instance can run TakeShadowCopy a single time.
    /// </summary>
    public class RequestHandler
    {
        /// <summary>
        /// None until a thread reports; the listener sets FreezeEventReceived or WaitFreezeFailed,
        /// and the shadow-copy thread sets VssSuccess or VssFailed as its final act.
        /// </summary>
        private enum OperationResult { None, VssSuccess, VssFailed, FreezeEventReceived, WaitFreezeFailed }

        private readonly GuestLogProvider logger;
        private readonly string folderPath;
        private readonly Thread listeningThread;
        private readonly Thread shadowCopyThread;
        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne and clears itself: TakeShadowCopy consumes
        /// the first signal, and ReleaseFreeze waits for a later one from the shadow-copy thread.
        /// </summary>
        private readonly AutoResetEvent processEvent;
        /// <summary>
        /// Held whenever operationResult is written together with its Set, and while callers read
        /// it, so a reader never sees a result without its signal.
        /// </summary>
        private readonly object eventLock;
        /// <summary>
        /// Filled by the shadow-copy thread and read by TakeShadowCopy when flushing volumes; it
        /// stays null until GetVolumes returns.
        /// </summary>
        private List<LogicalDrive> driveList;
        private OperationResult operationResult;
        /// <summary>
        /// True once MakeShadow has succeeded; the failure paths in TakeShadowCopy and
        /// ReleaseFreeze call CompleteBackup(false) only when it is set.
        /// </summary>
        private bool snapshotCreated = false;
        /// <summary>
        /// Set by the shadow-copy thread after PrepareShadow; the listener uses it to pick a 2 s
        /// rather than 6 s pause between writer status checks.
        /// </summary>
        private bool exchangePresent = false;

        /// <summary>
        /// Set by the shadow-copy thread when writers failed without failing the copy;
        /// ReleaseFreeze then answers "WRITERERROR|" followed by failedWriters.
        /// </summary>
        private bool writerErrorFound = false;
        private string failedWriters = "";

        /// <summary>
        /// Only builds the threads and does not start them; they are background threads, so they do
        /// not keep the process alive, and processEvent starts unsignalled.
        /// </summary>
        public RequestHandler(GuestLogProvider logger, string folderPath)
        {
            this.logger = logger;
            this.folderPath = folderPath;

            this.listeningThread = new Thread(this.ListeningThreadMethod)
            {
                IsBackground = true,
                Name = "ListeningThread"
            };

            this.shadowCopyThread = new Thread(this.ShadowCopyThreadMethod)
            {
                IsBackground = true,
                Name = "ShadowCopyThread"
            };

            this.processEvent = new AutoResetEvent(false);
            this.eventLock = new object();
            this.operationResult = OperationResult.None;
        }

        /// <summary>
        /// Does nothing when there is no logger; otherwise labels the entry with the runtime type
        /// name and the method name and uses the exception overload when one is given.
        /// </summary>
        private void Log(string methodName, string message, Exception e = null)
        {
            if (this.logger == null) return;
            string str = this.logger.GetTypeMethodLabel(this.GetType().ToString(), methodName);
            if (e == null)
            {
                this.logger.Trace(str, message);
            }
            else
            {
                this.logger.Trace(str, message, e);
            }
        }

        /// <summary>
        /// Looks for an override file under the common application data folder; when it is absent,
        /// no include writer is added at all. When present, it first adds a fixed writer id and
        /// then each line as a writer id. A failure to add any writer is caught and logged, so the
        /// rest of the file is skipped and the caller carries on.
        /// </summary>
        public void CheckWriterOverride()
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            var inclFileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lannoto", "VMToolsService", "Overrides", "VssOverrideWriters.txt");
            Log(methodName, "Looking for overrides file: " + inclFileName);
            if (string.IsNullOrEmpty(inclFileName) || !FileOp.Exists(inclFileName))
            {
                Log(methodName, "Include writers file does not exist");
                return;
            }

            Log(methodName, "INCLUDE WRITERS FILE EXISTS");

            var tr = new System.IO.StreamReader(inclFileName);

            try
            {
                try
                {
                    // Added before any line is read, so this writer is included even when the file
                    // has no usable lines.
                    const string LANNOTO_WRITER_UUID = "00fbae98-dd90-4c3a-bc8c-1cf7a09590e1";
                    if (!VssApi.Requester.AddIncludeWriter(LANNOTO_WRITER_UUID)) throw new Exception("Cannot add default writer!");

                    string writerId = tr.ReadLine();
                    // Only an empty first line stops reading here; later empty lines are skipped.
                    // For a file whose first line is empty and whose second is "abc", only the
                    // fixed writer is added.
                    if (string.IsNullOrEmpty(writerId))
                    {
                        Log(methodName, "Writer Include file is empty");
                        return;
                    }

                    while (writerId != null)
                    {
                        Log(methodName, "Read line: " + writerId);
                        if (writerId == "")
                        {
                            writerId = tr.ReadLine();
                            continue;
                        }

                        // Lines starting with '#' are comments and are not added as writers.
                        if (writerId.StartsWith("#"))
                        {
                            writerId = tr.ReadLine();
                            continue;
                        }

                        Log(methodName, "Adding writer: " + writerId);
                        if (!VssApi.Requester.AddIncludeWriter(writerId)) throw new Exception("Cannot add writer: " + writerId);
                        writerId = tr.ReadLine();
                    }
                }
                catch (Exception ex) { Log(methodName, "Cannot read from writer include file", ex); }
            }
            finally
            {
                // The reader is closed on every path out of the try, including the early return
                // for an empty first line.
                tr.Close();
            }
        }

        /// <summary>
        /// Blocks in WaitForFreezeActive, then holds eventLock while it decides the result, polls
        /// writer status, and sleeps. Because the lock is held throughout, the shadow-copy thread's
        /// final report waits until this thread leaves.
        /// </summary>
        private void ListeningThreadMethod()
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            try
            {
                Log(methodName, "Starting listening thread");
                bool startResult = VssApi.Writer.WaitForFreezeActive();

                // After the long wait, an abort request makes the thread leave without touching
                // shared state.
                if (this.listeningThread.ThreadState == ThreadState.AbortRequested) return;

                Log(methodName, "Acquiring event lock");
                lock (this.eventLock)
                {
                    try
                    {
                        Log(methodName, "Wait for freeze active returned: " + startResult);

                        // A result that is already set means the shadow-copy thread finished
                        // before the freeze arrived; the listener overwrites it with
                        // WaitFreezeFailed so TakeShadowCopy aborts instead of flushing.
                        if (this.operationResult != OperationResult.None)
                        {
                            Log(methodName, "Operation result already set!");
                            this.operationResult = OperationResult.WaitFreezeFailed;
                            Log(methodName, "Setting operation result to: " + this.operationResult);
                            this.processEvent.Set();
                            return;
                        }

                        if (startResult)
                        {
                            Log(methodName, "Waiting for " + (this.exchangePresent ? "10s due to Exchange" : "30s"));

                            if (this.listeningThread.ThreadState == ThreadState.AbortRequested) return;

                            // retries-- > 0 runs with 5, 4, 3, 2 and 1, giving five checks. With
                            // Wait each time, that is 5 × 2 s = 10 s with Exchange or 5 × 6 s = 30
                            // s without. If all five checks return Wait, or a status other than
                            // those handled appears, the method returns without setting a result
                            // or signalling.
                            int retries = 5;

                            while (retries-- > 0)
                            {
                                Log(methodName, "Checking writer status...");
                                var result = VssApi.Requester.CheckWriterStatus();
                                Log(methodName, "Received status of: " + result);

                                switch (result)
                                {
                                    // A writer error still counts as the freeze having been
                                    // reached; the shadow-copy thread records the writer failure
                                    // separately.
                                    case VssApi.WriterStatus.WriterError:
                                    case VssApi.WriterStatus.Healthy:
                                        this.operationResult = OperationResult.FreezeEventReceived;
                                        Log(methodName, "Setting operation result to: " + this.operationResult);
                                        // Signal that freeze has been received!
                                        this.processEvent.Set();
                                        return;
                                    case VssApi.WriterStatus.Wait:
                                        Log(methodName,
                                            "Wait for freeze status returned... we need to wait longer");
                                        Thread.Sleep(this.exchangePresent ? 2000 : 6000);

                                        if (this.listeningThread.ThreadState == ThreadState.AbortRequested) return;

                                        continue;
                                    default:
                                        Log(methodName, "ERROR status returned");
                                        return;
                                }
                            }
                        }
                        else
                        {
                            // WaitForFreezeActive returned false, so the caller is told at once
                            // rather than left waiting for its timeout.
                            this.operationResult = OperationResult.WaitFreezeFailed;
                            Log(methodName, "Setting operation result to: " + this.operationResult);
                            this.processEvent.Set();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(methodName, "EXCEPTION IN LISTENER THREAD", ex);
                        this.operationResult = OperationResult.WaitFreezeFailed;
                        Log(methodName, "Setting operation result to: " + this.operationResult);
                        this.processEvent.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                Log(methodName, "GENERAL EXCEPTION IN LISTENER THREAD", ex);
            }
            finally
            {
                Log(methodName, "Exiting thread");
            }
        }

        /// <summary>
        /// The order matters: the requester is initialised before writers and source volumes are
        /// added, and PrepareShadow runs before MakeShadow. The local operationResult hides the
        /// field and becomes true only at the end of the full path, so any exception yields
        /// VssFailed.
        /// </summary>
        private void ShadowCopyThreadMethod()
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            bool operationResult = false;
            try
            {
                Log(methodName, "Starting shadow copy thread");
                Log(methodName, "Initialising requester");

                if (!VssApi.Requester.InitialiseRequester(this.folderPath))
                    throw new Exception("Cannot initialise requester");

                CheckWriterOverride();

                Log(methodName, "Getting logical drives");
                driveList = GetDrives.GetVolumes();
                Log(methodName, "Got: " + driveList.Count + " logical drives");

                foreach (LogicalDrive drive in driveList)
                {
                    // Only local disks are added, using DeviceId; VolumeName is only logged.
                    if (drive.DriveTypeId == GuestDriveType.LOCAL_DISK)
                    {
                        Log(methodName, "Adding: " + drive.VolumeName + (drive.VolumeName.EndsWith("\\") ? "" : "\\"));
                        Log(methodName, "DeviceID: " + drive.DeviceId);
                        if (!VssApi.Requester.AddSourcePath(drive.DeviceId))
                            throw new Exception("Cannot add source drive: " + drive);
                    }
                    else
                    {
                        Log(methodName, "Ignoring drive of type: " + drive.DriveTypeId);
                    }
                }

                Log(methodName, "Preparing shadow..");

                if (!VssApi.Requester.PrepareShadow())
                    throw new Exception("Cannot prepare shadow copy");

                // Read after PrepareShadow and before MakeShadow; the listener consults it when
                // choosing its pause between status checks.
                this.exchangePresent = VssApi.Requester.IsExchangePresent();
                Log(methodName, "Exchange present = " + this.exchangePresent);

                Log(methodName, "Calling MakeShadow...");

                if (!VssApi.Requester.MakeShadow(VssApi.VssBackupType.VSS_BT_FULL))
                    throw new Exception("Cannot prepare shadow copy");

                // Set immediately after MakeShadow so cleanup knows a snapshot exists even if the
                // status checks below throw.
                this.snapshotCreated = true;

                Log(methodName, "Checking writer status");
                var writerStatus = VssApi.Requester.CheckWriterStatus();
                Log(methodName, "Writer status = " + writerStatus);

                // GeneralError fails the copy, while WriterError is recorded and still succeeds
                // unless the failed writer names contain "Lannoto".
                if (writerStatus == VssApi.WriterStatus.GeneralError)
                {
                    throw new Exception("Writer status failed");
                }

                if (writerStatus == VssApi.WriterStatus.WriterError)
                {
                    writerErrorFound = true;
                    failedWriters = VssApi.Requester.GetFailedWriterNames();
                    if (failedWriters.Contains("Lannoto"))
                    {
                        Log(methodName, "Found Lannoto Writer in failed state - Shadow Copy timed out before snapshot could be taken.");
                        throw new Exception("General Writer Timeout");
                    }
                }

                Log(methodName, "Returning success");
                operationResult = true;
            }
            catch (Exception ex)
            {
                Log(methodName, "EXCEPTION IN TAKE SHADOW THREAD", ex);
            }
            finally
            {
                // Runs on every path, so the thread always leaves VssSuccess or VssFailed and
                // signals processEvent once it can take eventLock.
                lock (this.eventLock)
                {
                    this.operationResult = operationResult ? OperationResult.VssSuccess : OperationResult.VssFailed;
                    this.processEvent.Set();
                }
            }
        }

        public byte[] TakeShadowCopy()
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            try
            {
                Log(methodName, "Processing request");
                // The presence of a marker file forces the failure path below, including the
                // release-freeze cleanup.
                if(FileOp.Exists(@"C:\ProgramData\Lannoto\failvss.dat")) throw new Exception("Lannoto Debug Failure");

                Log(methodName, "Starting listening thread");
                // The listener starts first so it is already waiting for the freeze before the
                // shadow-copy thread calls MakeShadow.
                this.listeningThread.Start();

                // After a 500 ms pause each thread must still be alive; one that has already
                // exited counts as a start failure.
                Thread.Sleep(500);
                if (!this.listeningThread.IsAlive) throw new Exception("Cannot start listening thread");

                Log(methodName, "Started listening thread");

                Log(methodName, "Starting shadow copy thread");
                this.shadowCopyThread.Start();

                Thread.Sleep(500);
                if (!this.shadowCopyThread.IsAlive) throw new Exception("Cannot start shadow copy thread");

                Log(methodName, "Started shadow copy thread");

                // Waits up to 600000 ms, which is 10 minutes, for the first report from either
                // thread.
                if (!this.processEvent.WaitOne(600000))
                {
                    throw new Exception("Exceeded guest VSS timeout");
                }

                lock (this.eventLock)
                {
                    Log(methodName, "Received event! - " + this.operationResult);
                    // Any result other than FreezeEventReceived fails the request, including
                    // VssSuccess from a shadow-copy thread that finished first.
                    if (operationResult != OperationResult.FreezeEventReceived)
                        throw new Exception("Failure to receive freeze event... aborting operation");

                    // Flushes each local disk through a read-write handle on its device id with
                    // the trailing slash removed. A failure to open or flush any volume throws and
                    // sends the whole request to the cleanup path.
                    foreach (LogicalDrive drive in driveList)
                    {
                        if (drive.DriveTypeId == GuestDriveType.LOCAL_DISK)
                        {
                            Log(methodName,
                                "Attempting to flush volume:" + drive.DeviceId + " (" + drive.VolumeName + ")");

                            var volumeName = FileOp.BasicPathOps.RemoveSlash(drive.DeviceId);

                            var handle = FileOp.Open(volumeName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete, FileOp.FileAttrib.Normal);

                            Log(methodName, "Opened");

                            if (handle != null && !handle.IsInvalid)
                            {
                                try
                                {
                                    if (!FileOp.wFlushFileBuffers(handle))
                                    {
                                        var lastErr = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                                        throw new Exception("Error: " + lastErr + " - Cannot flush volume file buffers for: " + volumeName);
                                    }
                                }
                                finally
                                {
                                    Log(methodName, "Closing volume");
                                    FileOp.Close(handle);
                                    Log(methodName, "Closed");
                                }
                            }
                            else
                            {
                                throw new Exception("Cannot open volume: " + volumeName);
                            }
                        }
                    }

                    // Returned while still holding eventLock; the listener's signal has been
                    // consumed, so ReleaseFreeze must wait for the shadow-copy thread's signal.
                    return Encoding.ASCII.GetBytes("FREEZE");
                }
            }
            catch (Exception ex)
            {
                Log(methodName, "Calling release freeze...");
                VssApi.Writer.ReleaseFreeze();
                Log(methodName, "Release freeze called.");

                try
                {
                    if (this.listeningThread.IsAlive)
                    {
                        Log(methodName, "Aborting listener thread...");
                        this.listeningThread.Abort();
                        Log(methodName, this.listeningThread.Join(60000) ? "Aborted." : "Cannot abort - abandoning");
                    }

                    if (this.shadowCopyThread.IsAlive)
                    {
                        Log(methodName, "Waiting for shadowCopyThread...");
                        if (!this.shadowCopyThread.Join(600000))
                        {
                            Log(methodName, "Cannot join shadow copy thread");
                            // Marked as created before the abort because the thread may have made
                            // the shadow, so CompleteBackup(false) below still runs.
                            this.snapshotCreated = true;
                            this.shadowCopyThread.Abort();
                        }
                        else
                        {
                            Log(methodName, "Joined shadow copy thread");
                        }
                    }
                }
                catch (Exception ex3)
                {
                    Log(methodName, "Error while aborting threads", ex3);
                }

                // Completes the backup as failed only when a snapshot may exist; a failure here is
                // logged and does not change the error reply.
                if (this.snapshotCreated)
                {
                    try
                    {
                        Log(methodName, "Snapshot was created - calling complete backup with success = false");
                        if (!VssApi.Requester.CompleteBackup(false))
                            throw new Exception("Complete backup returned failure");

                        Log(methodName, "Done");
                    }
                    catch (Exception ex2)
                    {
                        Log(methodName, "Error while calling complete backup", ex2);
                    }
                }

                Log(methodName, "EXCEPTION WHEN PROCESSING REQUEST", ex);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + this.logger.GetExceptionString(ex, true));
            }
        }

        /// <summary>
        /// Releasing the freeze lets MakeShadow finish. If the shadow-copy thread is still alive,
        /// the method waits up to 10 minutes for its final signal; if the thread has already ended,
        /// its stored result is read directly.
        /// </summary>
        public byte[] ReleaseFreeze()
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            try
            {
                Log(methodName, "Processing request");

                VssApi.Writer.ReleaseFreeze();

                if (this.shadowCopyThread.IsAlive)
                {
                    if (!this.processEvent.WaitOne(600000))
                    {
                        throw new Exception("Exceeded guest VSS timeout");
                    }
                }

                lock (this.eventLock)
                {
                    Log(methodName, "Received event from thread - " + this.operationResult);
                   
                    // Only VssSuccess counts; a listener result still stored here also fails the
                    // request.
                    if (this.operationResult != OperationResult.VssSuccess)
                        throw new Exception("Failure to complete shadow copy");


                    // Writer errors that did not involve the Lannoto writer still give a usable
                    // snapshot but are reported by name.
                    if (writerErrorFound)
                    {
                        return Encoding.ASCII.GetBytes("WRITERERROR|" + failedWriters);
                    }

                    return Encoding.ASCII.GetBytes("SUCCESS");
                }
            }
            catch (Exception ex)
            {
                // The shadow-copy thread gets only 5 s to end after the abort, then it is
                // abandoned and the backup is completed as failed when a snapshot exists.
                try
                {
                    if (this.shadowCopyThread.IsAlive)
                    {
                        Log(methodName, "Aborting shadowCopyThread...");
                        this.shadowCopyThread.Abort();
                        Log(methodName, this.shadowCopyThread.Join(5000) ? "Aborted." : "Cannot abort - abandoning");
                    }
                }
                catch (Exception ex3)
                {
                    Log(methodName, "Error while aborting thread", ex3);
                }

                if (this.snapshotCreated)
                {
                    try
                    {
                        Log(methodName, "Snapshot was created - calling complete backup with success = false");
                        if (!VssApi.Requester.CompleteBackup(false))
                            throw new Exception("Complete backup returned failure");

                        Log(methodName, "Done");
                    }
                    catch (Exception ex2)
                    {
                        Log(methodName, "Error while calling complete backup", ex2);
                    }
                }

                Log(methodName, "EXCEPTION WHEN PROCESSING REQUEST", ex);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + this.logger.GetExceptionString(ex, true));
            }
        }

        /// <summary>
        /// The reply body is the backup components document, the separator "||LANNOTO||", and the
        /// writer metadata. It is encoded as UTF-8, while the other replies use ASCII, which would
        /// replace any non-ASCII character with '?'.
        /// </summary>
        public byte[] GetVssDetails()
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            try
            {
                Log(methodName, "Processing request");

                string metadata = VssApi.Requester.GetBackupComponentsDocument();

                metadata += "||LANNOTO||";

                metadata += VssApi.Requester.GetWriterMetadata();

                Log(methodName, "Returning success");
                return Encoding.UTF8.GetBytes("SUCCESS\n" + metadata);
            }
            catch (Exception ex)
            {
                Log(methodName, "EXCEPTION WHEN PROCESSING REQUEST", ex);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + this.logger.GetExceptionString(ex, true));
            }
        }


        /// <summary>
        /// A false result from CompleteBackup(true) becomes a WRITERERROR reply listing the failed
        /// writers instead of an exception.
        /// </summary>
        public byte[] BackupSuccess()
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            try
            {
                Log(methodName, "Processing request");

                bool result = VssApi.Requester.CompleteBackup(true);

                if (result == false)
                {
                    Log(methodName, "Returning backuop complete error");
                    var failedwriters = VssApi.Requester.GetFailedWriterNames();
                    return Encoding.ASCII.GetBytes("WRITERERROR|" + failedwriters);
                }

                Log(methodName, "Returning success");
                return Encoding.ASCII.GetBytes("SUCCESS");
            }
            catch (Exception ex)
            {
                Log(methodName, "EXCEPTION WHEN PROCESSING REQUEST", ex);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + this.logger.GetExceptionString(ex, true));
            }
        }

        /// <summary>
        /// The result of CompleteBackup(false) is not checked, so the reply is SUCCESS unless the
        /// call throws.
        /// </summary>
        public byte[] BackupFailed()
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            try
            {
                Log(methodName, "Processing request");

                VssApi.Requester.CompleteBackup(false);

                Log(methodName, "Returning success");
                return Encoding.ASCII.GetBytes("SUCCESS");
            }
            catch (Exception ex)
            {
                Log(methodName, "EXCEPTION WHEN PROCESSING REQUEST", ex);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + this.logger.GetExceptionString(ex, true));
            }
        }

        /// <summary>
        /// Starts the writer with the handler's folder path; only an exception turns the reply into
        /// an error.
        /// </summary>
        public byte[] RegisterWriter()
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            try
            {
                Log(methodName, "Processing request");

                VssApi.Writer.StartWriter(this.folderPath);

                Log(methodName, "Returning success");
                return Encoding.ASCII.GetBytes("SUCCESS");
            }
            catch (Exception ex)
            {
                Log(methodName, "EXCEPTION WHEN PROCESSING REQUEST", ex);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + this.logger.GetExceptionString(ex, true));
            }
        }

        /// <summary>
        /// A listener still blocked waiting for the freeze is aborted before the writer is stopped.
        /// </summary>
        public byte[] DeregisterWriter()
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            try
            {
                Log(methodName, "Processing request");

                if (this.listeningThread.IsAlive)
                {
                    Log(methodName, "Listener thread still alive...");
                    this.listeningThread.Abort();
                    Log(methodName, "Aborted.");
                }

                VssApi.Writer.StopWriter();

                Log(methodName, "Returning success");
                return Encoding.ASCII.GetBytes("SUCCESS");
            }
            catch (Exception ex)
            {
                Log(methodName, "EXCEPTION WHEN PROCESSING REQUEST", ex);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + this.logger.GetExceptionString(ex, true));
            }
        }

        /// <summary>
        /// Always answers SUCCESS; it only confirms that requests reach this handler.
        /// </summary>
        public byte[] TestComms()
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            try
            {
                Log(methodName, "Processing request");

                Log(methodName, "Returning success");
                return Encoding.ASCII.GetBytes("SUCCESS");
            }
            catch (Exception ex)
            {
                Log(methodName, "EXCEPTION WHEN PROCESSING REQUEST", ex);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + this.logger.GetExceptionString(ex, true));
            }
        }
    }
}
