/*
 * Coordinates a volume shadow copy for a snapshot request, with one public method per request
 * type, each returning an ASCII or UTF-8 reply of SUCCESS, FREEZE, WRITERERROR|names or ERROR plus
 * exception text. TakeShadowCopy starts two background threads: one runs the VssApi requester
 * through setup and MakeShadow, and the other waits for the writer's freeze and then polls writer
 * status. Both threads report through operationResult, guarded by eventLock, and wake the request
 * thread through the auto-reset processEvent. ReleaseFreeze reads the shadow copy thread's final
 * result, and BackupSuccess or BackupFailed then close the backup. Each Thread can be started only
 * once, so one instance serves one TakeShadowCopy call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Lannoto.Extensions.VmwareGuestHelper
{
    public class RequestHandler
    {
        /// <summary>
        /// Shared outcome reported by the two worker threads; None means neither thread has
        /// reported yet.
        /// </summary>
        private enum OperationResult
        {
            None,
            VssSuccess,
            VssFailed,
            FreezeEventReceived,
            WaitFreezeFailed
        }
        
        private readonly GuestLogProvider logger;
        private readonly string folderPath;
        private readonly Thread listeningThread;
        private readonly Thread shadowCopyThread;
        /// <summary>
        /// Auto-reset, so each Set wakes one WaitOne and then clears; both worker threads can Set
        /// it, and whichever reports first is the one TakeShadowCopy sees.
        /// </summary>
        private readonly AutoResetEvent processEvent;
        /// <summary>
        /// Guards operationResult and keeps each worker's write to it together with its matching
        /// processEvent.Set.
        /// </summary>
        private readonly object eventLock;
        
        /// <summary>
        /// Filled by the shadow copy thread and read again by TakeShadowCopy, which flushes the
        /// same LOCAL_DISK volumes that were added as source paths.
        /// </summary>
        private List<LogicalDrive> driveList;
        
        /// <summary>
        /// Written only by the worker threads and read by TakeShadowCopy and ReleaseFreeze, always
        /// under eventLock.
        /// </summary>
        private OperationResult operationResult;

        /// <summary>
        /// Set once MakeShadow succeeds; the failure paths use it to decide whether
        /// CompleteBackup(false) must still be called.
        /// </summary>
        private bool snapshotCreated = false;
        /// <summary>
        /// Picks the polling interval in ListeningThreadMethod: 2000 ms when true, 6000 ms when
        /// false.
        /// </summary>
        private bool exchangePresent = false;
        
        /// <summary>
        /// Set by the shadow copy thread when writer status is WriterError; ReleaseFreeze then
        /// replies WRITERERROR| followed by failedWriters instead of SUCCESS.
        /// </summary>
        private bool writerErrorFound = false;
        private string failedWriters = "";

        public RequestHandler(GuestLogProvider logger, string folderPath)
        {
            this.logger = logger;
            this.folderPath = folderPath;
            
            // Both threads are background threads, so neither keeps the process alive if it is
            // still blocked when the process exits.
            listeningThread = new Thread(ListeningThreadMethod)
            {
                IsBackground = true,
                Name = "ListeningThread"
            };
            shadowCopyThread = new Thread(ShadowCopyThreadMethod)
            {
                IsBackground = true,
                Name = "ShadowCopyThread"
            };

            processEvent = new AutoResetEvent(false);
            eventLock = new object();
            operationResult = OperationResult.None;
        }

        /// <summary>
        /// With a null logger every call is a silent no-op; the label combines the runtime type
        /// name with the caller's method name.
        /// </summary>
        private void Log(string methodName, string message, Exception e = null)
        {
            if (logger == null)
            {
                return;
            }

            var label = logger.GetTypeMethodLabel(GetType().ToString(), methodName);

            if (e == null)
            {
                logger.Trace(label, message);
            }
            else
            {
                logger.Trace(label, message, e);
            }
        }

        /// <summary>
        /// Adds writers to the requester's include list from an optional text file under the common
        /// application data folder, one writer per line. The file is skipped if it is missing.
        /// Failures are logged and not rethrown, so the caller carries on with the writers added so
        /// far.
        /// </summary>
        public void CheckWriterOverride()
        {
            var method = MethodBase.GetCurrentMethod().Name;

            var writerListFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Vellarel\VMToolsService\Overrides\VssOverrideWriters.txt");
            
            Log(method, $"Looking for overrides file: {writerListFile}");

            if (String.IsNullOrEmpty(writerListFile) || !FileOp.Exists(writerListFile))
            {
                Log(method, "Include writers file does not exist");
                return;
            }

            Log(method, "INCLUDE WRITERS FILE EXISTS");

            TextReader file = new StreamReader(writerListFile);

            try
            {
                // A fixed writer ID is always included first; if it cannot be added, the throw
                // goes to the catch below and none of the file's writers are added.
                if (!VssApi.Requester.AddIncludeWriter("00fbae98-dd90-4c3a-bc8c-1cf7a09590e1"))
                {
                    throw new Exception("Cannot add default writer!");
                }
                
                var line = file.ReadLine();

                // Only an empty first line takes the empty-file branch. A blank line later in the
                // file is skipped inside the loop.
                if (!string.IsNullOrEmpty(line))
                {
                    // The first line is already read. Inside a do-while, continue jumps to the
                    // while condition, which reads the next line, so blank lines and lines
                    // starting with # are skipped and the loop still moves forward.
                    do
                    {
                        Log(method, $"Read line: {line}");
                        
                        if (line == "" || line.StartsWith("#"))
                        {
                            continue;
                        }

                        Log(method, $"Adding writer: {line}");

                        if (!VssApi.Requester.AddIncludeWriter(line))
                        {
                            throw new Exception($"Cannot add writer: {line}");
                        }                        
                    } while ((line = file.ReadLine()) != null);
                }
                else
                {
                    Log(method, "Writer Include file is empty");
                }

            }
            catch (Exception e)
            {
                // Not rethrown. Writers added before the failing line stay added, and
                // ShadowCopyThreadMethod goes on to add drives.
                Log(method, "Cannot read from writer include file", e);
                return;
            }
            finally
            {
                // Runs on every path, including the early return from the catch, so the reader is
                // always closed.
                file.Close();
            }
        }

        /// <summary>
        /// Waits for the writer's freeze, then polls writer status until the writers are ready, and
        /// reports FreezeEventReceived or WaitFreezeFailed. Its checks for AbortRequested let Abort
        /// calls from TakeShadowCopy or DeregisterWriter stop it between steps.
        /// </summary>
        private void ListeningThreadMethod()
        {
            var method = MethodBase.GetCurrentMethod().Name;

            try
            {
                Log(method, $"Starting listening thread");

                // Called before eventLock is taken, so the shadow copy thread can record its own
                // result while this call is in progress.
                var result = VssApi.Writer.WaitForFreezeActive();                

                if (listeningThread.ThreadState == ThreadState.AbortRequested)
                {
                    return;
                }
                
                Log(method, "Acquiring event lock");
                lock (eventLock)
                {
                    try
                    {
                        Log(method, $"Wait for freeze active returned: {result}");

                        // The shadow copy thread finished first. For example, VssFailed after
                        // MakeShadow failed. The result is overwritten with WaitFreezeFailed and
                        // the event is signalled again. TakeShadowCopy treats any value other than
                        // FreezeEventReceived as failure.
                        if (operationResult != OperationResult.None)
                        {
                            Log(method, "Operation result already set!");
                            operationResult = OperationResult.WaitFreezeFailed;
                            Log(method, $"Setting operation result to: {operationResult}");
                            processEvent.Set();
                        }
                        else if (result)
                        {                        
                            // Five tries allow at most five sleeps: 5 × 2000 ms = 10 s when
                            // exchangePresent is true, or 5 × 6000 ms = 30 s otherwise. If every
                            // try returns Wait, the loop ends without setting operationResult or
                            // signalling. TakeShadowCopy then waits until the shadow copy thread
                            // signals or its 600000 ms timeout passes.
                            var tries = 5;

                            Log(method, $"Waiting for {(exchangePresent ? "10s due to Exchange" : "30s")}");

                            if (listeningThread.ThreadState == ThreadState.AbortRequested)
                            {
                                return;
                            }
                            
                            // eventLock stays held through these sleeps, so the shadow copy
                            // thread's final result update in its finally block waits until this
                            // loop exits.
                            while (tries-- > 0)
                            {                                
                                Log(method, "Checking writer status...");
                                var status = VssApi.Requester.CheckWriterStatus();
                                Log(method, $"Received status of: {status}");

                                switch (status)
                                {
                                    // WriterError lets the freeze go ahead the same as Healthy.
                                    // The shadow copy thread records the failing writer names
                                    // separately after MakeShadow.
                                    case VssApi.WriterStatus.WriterError:
                                    case VssApi.WriterStatus.Healthy:
                                        operationResult = OperationResult.FreezeEventReceived;
                                        Log(method, $"Setting operation result to: {operationResult}");
                                        processEvent.Set();
                                        return; // success
                                    
                                    case VssApi.WriterStatus.Wait:
                                        Log(method, $"Wait for freeze status returned... we need to wait longer");
                                        Thread.Sleep(exchangePresent ? 2000 : 6000);
                                        if (listeningThread.ThreadState == ThreadState.AbortRequested)
                                        {
                                            return;
                                        }
                                        continue;
                                        
                                    // Any other status returns without setting a result or
                                    // signalling, which leaves TakeShadowCopy to the shadow copy
                                    // thread's signal or its own timeout.
                                    default:
                                        Log(method, "ERROR status returned");
                                        return;
                                }
                            }
                        }
                        else
                        {
                            operationResult = OperationResult.WaitFreezeFailed;
                            Log(method, $"Setting operation result to: {operationResult}");
                            processEvent.Set();
                        }
                    }
                    catch (Exception e)
                    {
                        Log(method, $"EXCEPTION IN LISTENER THREAD", e);
                        operationResult = OperationResult.WaitFreezeFailed;
                        Log(method, $"Setting operation result to: {operationResult}");
                        processEvent.Set();
                    }
                }
            }
            catch (Exception e)
            {
                Log(method, $"GENERAL EXCEPTION IN LISTENER THREAD", e);
            }
            finally
            {
                Log(method, $"Exiting thread");
            }
        }

        /// <summary>
        /// Runs the requester through initialisation, writer includes, source volumes,
        /// PrepareShadow and MakeShadow, then checks writer status. The finally block always
        /// publishes VssSuccess or VssFailed and signals processEvent, whether the thread ends
        /// normally or by an exception.
        /// </summary>
        private void ShadowCopyThreadMethod()
        {
            var method = MethodBase.GetCurrentMethod().Name;

            // Becomes true only after every step below has passed; any throw leaves it false, and
            // that becomes VssFailed.
            var success = false;

            try
            {
                Log(method, $"Starting shadow copy thread");

                Log(method, "Initialising requester");

                if (!VssApi.Requester.InitialiseRequester(folderPath))
                {
                    throw new Exception("Cannot initialise requester");
                }

                CheckWriterOverride();

                Log(method, $"Getting logical drives");
                driveList = GetDrives.GetVolumes();

                Log(method, $"Got: {driveList.Count} logical drives");

                foreach (var drive in driveList)
                {
                    // Only LOCAL_DISK volumes are added; other drive types are logged and skipped.
                    if (drive.DriveTypeId != GuestDriveType.LOCAL_DISK)
                    {
                        Log(method, $"Ignoring drive of type: {drive.DriveTypeId}");
                        continue;
                    }
                    
                    // The trailing backslash is added only to the logged text; AddSourcePath
                    // receives DeviceId unchanged.
                    Log(method, $"Adding: {drive.VolumeName}{(drive.VolumeName.EndsWith("\\") ? "" : "\\")}");                    
                    Log(method, $"DeviceID: {drive.DeviceId}");

                    if (!VssApi.Requester.AddSourcePath(drive.DeviceId))
                    {
                        throw new Exception("Cannot add source drive: " + drive);
                    }
                }

                Log(method, "Preparing shadow..");
                if (!VssApi.Requester.PrepareShadow())
                {
                    throw new Exception("Cannot prepare shadow copy");
                }

                // Read before MakeShadow so the listening thread's polling interval reflects it by
                // the time the freeze wait returns.
                exchangePresent = VssApi.Requester.IsExchangePresent();
                Log(method, $"Exchange present = {exchangePresent}");

                Log(method, "Calling MakeShadow...");
                if (!VssApi.Requester.MakeShadow(VssApi.VssBackupType.VSS_BT_FULL))
                {
                    throw new Exception("Cannot prepare shadow copy");
                }

                // Set as soon as the shadow exists, so a later failure in this method or in the
                // request methods still leads to CompleteBackup(false).
                snapshotCreated = true;
                
                Log(method, "Checking writer status");

                var status = VssApi.Requester.CheckWriterStatus();
                
                Log(method, $"Writer status = {status}");
                
                // GeneralError fails the whole operation, while WriterError below still counts as
                // success with the names recorded.
                if (status == VssApi.WriterStatus.GeneralError)
                {
                    throw new Exception("Writer status failed");
                }
                
                if (status == VssApi.WriterStatus.WriterError)
                {
                    writerErrorFound = true;
                    failedWriters = VssApi.Requester.GetFailedWriterNames();
                    // A failed writer whose name contains Lannoto means this program's own writer
                    // timed out before thaw. The snapshot is then unusable and counts as a
                    // failure, not as a writer error.
                    if(failedWriters.Contains("Lannoto")) {
                        Log(method, $"Found Lannoto Writer in failed state - Shadow Copy timed out before snapshot could be taken.");
                        throw new Exception("General Writer Timeout");
                    }
                }
                
                Log(method, $"Returning success");
                success = true;                
            }
            catch (Exception e)
            {
                Log(method, $"EXCEPTION IN TAKE SHADOW THREAD", e);
            }
            finally
            {
                // The result and the Set happen under eventLock, so a reader holding the lock
                // never sees a result without its signal.
                lock (eventLock)
                {
                    operationResult = success ? OperationResult.VssSuccess : OperationResult.VssFailed;
                    processEvent.Set();                    
                }
            }
        }

        /// <summary>
        /// Runs the freeze phase. It starts the listener, then the shadow copy thread, and waits up
        /// to 600000 ms for the first report. If that report is FreezeEventReceived, it flushes
        /// each local volume and replies FREEZE. On any failure it releases the freeze, stops or
        /// joins the threads, ends the backup as failed if a snapshot exists, and replies with
        /// ERROR text.
        /// </summary>
        public byte[] TakeShadowCopy()
        {
            var method = MethodBase.GetCurrentMethod().Name;

            try
            {
                Log(method, $"Processing request");

                // If this marker file exists, the method fails before either thread starts, which
                // sends it straight into the error path.
                if (FileOp.Exists(@"C:\ProgramData\Vellarel\failvss.dat"))
                {
                    throw new Exception("Lannoto Debug Failure");
                }

                Log(method, $"Starting listening thread");
                // The listener starts first so it is already waiting when the shadow copy thread
                // triggers the freeze. A second call on the same instance throws here, because a
                // Thread cannot be started twice.
                listeningThread.Start();
                // After 500 ms, a thread that has already finished also fails the IsAlive check.
                // For example, a shadow copy thread that fails InitialiseRequester within that
                // time produces "Cannot start shadow copy thread".
                Thread.Sleep(500);

                if (!listeningThread.IsAlive)
                {
                    throw new Exception("Cannot start listening thread");
                }

                Log(method, $"Started listening thread");

                Log(method, $"Starting shadow copy thread");
                shadowCopyThread.Start();
                Thread.Sleep(500);

                if (!shadowCopyThread.IsAlive)
                {
                    throw new Exception("Cannot start shadow copy thread");
                }

                Log(method, $"Started shadow copy thread");

                // 600000 ms is 10 minutes. This consumes the first signal from either thread,
                // which is usually the listener's FreezeEventReceived while MakeShadow is still in
                // progress.
                if (!processEvent.WaitOne(600000))
                {
                    throw new Exception("Exceeded guest VSS timeout");
                }

                lock (eventLock)
                {
                    Log(method, $"Received event! - {operationResult}");

                    // VssFailed, WaitFreezeFailed or None all abort here.
                    if (operationResult != OperationResult.FreezeEventReceived)
                    {
                        throw new Exception("Failure to receive freeze event... aborting operation");
                    }                    

                    foreach (var drive in driveList)
                    {
                        if (drive.DriveTypeId != GuestDriveType.LOCAL_DISK)
                        {
                            continue;
                        }

                        Log(method, $"Attempting to flush volume:{drive.DeviceId} ({drive.VolumeName})");

                        // RemoveSlash strips the trailing separator so the handle is opened on the
                        // volume rather than its root directory.
                        var flushVolume = FileOp.BasicPathOps.RemoveSlash(drive.DeviceId);

                        var handle = FileOp.Open(flushVolume, FileMode.Open,
                            FileAccess.ReadWrite,
                            FileShare.Read | FileShare.Write | FileShare.Delete,
                            FileOp.FileAttrib.Normal);

                        Log(method, $"Opened");

                        // Any volume that fails to open or flush throws, which sends the whole
                        // request to the catch block; volumes earlier in the list have already
                        // been flushed.
                        if (handle != null && !handle.IsInvalid)
                        {                            
                            try
                            {
                                if (!FileOp.wFlushFileBuffers(handle))
                                {
                                    var error = Marshal.GetLastWin32Error();
                                    throw new Exception($"Error: {error} - Cannot flush volume file buffers for: {flushVolume}");
                                }
                            }
                            finally
                            {
                                Log(method, "Closing volume");
                                FileOp.Close(handle);
                                Log(method, "Closed");
                            }

                        }
                        else
                        {
                            throw new Exception($"Cannot open volume: {flushVolume}");
                        }
                    }

                    return Encoding.ASCII.GetBytes("FREEZE");
                }
            }
            catch (Exception e)
            {
                // The freeze is released first, so writers are not held frozen while the shadow
                // copy thread is joined for up to 600000 ms below.
                Log(method, $"Calling release freeze...");
                VssApi.Writer.ReleaseFreeze();
                Log(method, $"Release freeze called.");

                try
                {
                    if (listeningThread.IsAlive)
                    {
                        Log(method, "Aborting listener thread...");
                        
                        listeningThread.Abort();
                        
                        // Joins for up to 60000 ms; if the listener has not ended by then, it is
                        // left running and only logged.
                        Log(method, 
                            listeningThread.Join(60000)
                            ? "Aborted."
                            : $"Cannot abort - abandoning");
                    }

                    if (shadowCopyThread.IsAlive)
                    {
                        Log(method, $"Waiting for shadowCopyThread...");
                        // If the join times out, snapshotCreated is forced to true, so
                        // CompleteBackup(false) below is attempted even if the thread never
                        // reached MakeShadow's success.
                        if (!shadowCopyThread.Join(600000))
                        {
                            Log(method, "Cannot join shadow copy thread");
                            snapshotCreated = true;
                            shadowCopyThread.Abort();
                        }
                        else
                        {
                            Log(method, "Joined shadow copy thread");
                        }
                    }
                }
                catch (Exception ee)
                {
                    Log(method, $"Error while aborting threads", ee);
                }

                // Ends the backup as failed so the created shadow copy is not left as an open
                // backup.
                if (snapshotCreated)
                {
                    try
                    {
                        Log(method, "Snapshot was created - calling complete backup with success = false");
                        if (!VssApi.Requester.CompleteBackup(false))
                        {
                            throw new Exception("Complete backup returned failure");
                        }

                        Log(method, "Done");
                    }
                    catch (Exception ee)
                    {
                        Log(method, "Error while calling complete backup", ee);
                    }
                }

                Log(method, "EXCEPTION WHEN PROCESSING REQUEST", e);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + logger.GetExceptionString(e, true));
            }
        }

        /// <summary>
        /// Releases the writer's freeze, then waits up to 600000 ms for the shadow copy thread's
        /// final report if it is still running. The reply is SUCCESS, or WRITERERROR| with the
        /// failed writer names when a writer failed but the snapshot still succeeded. Anything
        /// other than VssSuccess goes to cleanup and an ERROR reply.
        /// </summary>
        public byte[] ReleaseFreeze()
        {
            var method = MethodBase.GetCurrentMethod().Name;

            try
            {
                Log(method, $"Processing request");

                VssApi.Writer.ReleaseFreeze();
                
                // If the thread has already ended, the wait is skipped; the result it wrote in its
                // finally block is read directly below.
                if (shadowCopyThread.IsAlive && !processEvent.WaitOne(600000))
                {
                    throw new Exception("Exceeded guest VSS timeout");
                }

                lock (eventLock)
                {
                    Log(method, $"Received event from thread - {operationResult}");

                    if (operationResult != OperationResult.VssSuccess)
                    {
                        throw new Exception("Failure to complete shadow copy");
                    }

                    // A writer error still reaches here, because the shadow copy thread counted it
                    // as success. For example, with writerErrorFound set and failedWriters "A,B",
                    // the reply is WRITERERROR|A,B.
                    return writerErrorFound ? Encoding.ASCII.GetBytes("WRITERERROR|" + failedWriters) : Encoding.ASCII.GetBytes("SUCCESS");                    
                }
            }
            catch (Exception e)
            {
                try
                {
                    if (shadowCopyThread.IsAlive)
                    {
                        Log(method, $"Aborting shadowCopyThread...");

                        shadowCopyThread.Abort();

                        // The join here is only 5000 ms, much shorter than in TakeShadowCopy,
                        // before the thread is left running.
                        Log(method,
                            shadowCopyThread.Join(5000)
                                ? "Aborted."
                                : $"Cannot abort - abandoning");
                    }
                    
                }
                catch (Exception ee)
                {
                    Log(method, $"Error while aborting thread", ee);
                }
                
                if (snapshotCreated)
                {
                    try
                    {
                        Log(method, "Snapshot was created - calling complete backup with success = false");
                        if (!VssApi.Requester.CompleteBackup(false))
                        {
                            throw new Exception("Complete backup returned failure");
                        }

                        Log(method, "Done");
                    }
                    catch (Exception ee)
                    {
                        Log(method, "Error while calling complete backup", ee);
                    }
                }
                
                Log(method, "EXCEPTION WHEN PROCESSING REQUEST", e);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + logger.GetExceptionString(e, true));
            }
        }

        /// <summary>
        /// Reply is SUCCESS, a newline, the backup components document, the ||LANNOTO|| separator,
        /// then the writer metadata. The host splits on that separator.
        /// </summary>
        public byte[] GetVssDetails()
        {
            var method = MethodBase.GetCurrentMethod().Name;

            try
            {

                Log(method, $"Processing request");

                var beDoc = VssApi.Requester.GetBackupComponentsDocument();
                beDoc += "||LANNOTO||";
                beDoc += VssApi.Requester.GetWriterMetadata();

                Log(method, $"Returning success");
                // Success is encoded as UTF-8 so non-ASCII text in the documents survives, while
                // every error reply uses ASCII.
                return Encoding.UTF8.GetBytes("SUCCESS" + "\n" + beDoc);
            }
            catch (Exception e)
            {
                Log(method, "EXCEPTION WHEN PROCESSING REQUEST", e);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + logger.GetExceptionString(e, true));
            }
        }

        /// <summary>
        /// Completes the backup as successful. A false result from CompleteBackup becomes a
        /// WRITERERROR reply listing the failed writers, not an ERROR; only exceptions give ERROR.
        /// </summary>
        public byte[] BackupSuccess()
        {
            var method = MethodBase.GetCurrentMethod().Name;

            try
            {
                Log(method, $"Processing request");

                if (!VssApi.Requester.CompleteBackup(true))
                {
                    Log(method, $"Returning backuop complete error");
                    
                    var writers = VssApi.Requester.GetFailedWriterNames();
                    
                    return Encoding.ASCII.GetBytes("WRITERERROR|" + writers);
                }

                Log(method, $"Returning success");
                return Encoding.ASCII.GetBytes("SUCCESS");
            }
            catch (Exception e)
            {
                Log(method, "EXCEPTION WHEN PROCESSING REQUEST", e);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + logger.GetExceptionString(e, true));
            }
        }

        public byte[] BackupFailed()
        {
            var method = MethodBase.GetCurrentMethod().Name;

            try
            {
                Log(method, $"Processing request");

                // The boolean result is ignored, so this replies SUCCESS unless CompleteBackup
                // throws.
                VssApi.Requester.CompleteBackup(false);

                Log(method, $"Returning success");
                return Encoding.ASCII.GetBytes("SUCCESS");
            }
            catch (Exception e)
            {
                Log(method, "EXCEPTION WHEN PROCESSING REQUEST", e);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + logger.GetExceptionString(e, true));
            }
        }

        /// <summary>
        /// Starts the writer side of VssApi with the same folder path the requester uses; its
        /// freeze is what the listening thread waits on.
        /// </summary>
        public byte[] RegisterWriter()
        {
            var method = MethodBase.GetCurrentMethod().Name;

            try
            {
                Log(method, $"Processing request");

                VssApi.Writer.StartWriter(folderPath);

                Log(method, $"Returning success");
                return Encoding.ASCII.GetBytes("SUCCESS");
            }
            catch (Exception e)
            {
                Log(method, "EXCEPTION WHEN PROCESSING REQUEST", e);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + logger.GetExceptionString(e, true));
            }
        }

        public byte[] DeregisterWriter()
        {
            var method = MethodBase.GetCurrentMethod().Name;

            try
            {
                Log(method, $"Processing request");

                // A listener still blocked waiting for the freeze is aborted before the writer is
                // stopped. It is not joined, so it may still be ending when StopWriter runs.
                if (listeningThread.IsAlive)
                {
                    Log(method, "Listener thread still alive...");                    
                    listeningThread.Abort();                    
                    Log(method, "Aborted.");
                }

                VssApi.Writer.StopWriter();

                Log(method, $"Returning success");
                return Encoding.ASCII.GetBytes("SUCCESS");
            }
            catch (Exception e)
            {
                Log(method, "EXCEPTION WHEN PROCESSING REQUEST", e);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + logger.GetExceptionString(e, true));
            }
        }
        /// <summary>
        /// Connectivity check with no side effects; only a failure in logging can reach the catch.
        /// </summary>
        public byte[] TestComms()
        {
            var method = MethodBase.GetCurrentMethod().Name;

            try
            {
                Log(method, $"Processing request");
                Log(method, $"Returning success");
                return Encoding.ASCII.GetBytes("SUCCESS");                 
            }
            catch (Exception e)
            {
                Log(method, "EXCEPTION WHEN PROCESSING REQUEST", e);
                return Encoding.ASCII.GetBytes("ERROR\nEXCEPTION\n" + logger.GetExceptionString(e, true));
            }
        }
    }
}
