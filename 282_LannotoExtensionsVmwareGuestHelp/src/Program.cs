/*
 * Runs a file-based request agent in the process's current directory: each created *.request file
 * names a public byte[]-returning instance method on the object from
 * MiniProviderFactory.RequestHandler, whose result is written to "response" and then followed by
 * an empty "responseavailable" marker. Main sets COM security, starts a five-minute heartbeat
 * timer, clears stale request files, then watches for *.request and *.deleted files and blocks on
 * QuitLock. A "Quit" request or more than twenty idle minutes seen by the timer pulses QuitLock,
 * after which Main unhooks the watchers, disposes the timer, writes a "QUIT" response and disposes
 * the logger.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Lannoto.Extensions.VmwareGuestHelper
{
    internal class Program
    {
        /// <summary>
        /// Values mirror the COM RPC_C_AUTHN_LEVEL constants passed to CoInitializeSecurity; Main
        /// uses only PktPrivacy, which authenticates and encrypts every call.
        /// </summary>
        public enum RpcAuthnLevel
        {
            Default = 0,
            None = 1,
            Connect = 2,
            Call = 3,
            Pkt = 4,
            PktIntegrity = 5,
            PktPrivacy = 6
        }

        /// <summary>
        /// Mirrors the COM RPC_C_IMP_LEVEL constants; Main passes Identify, which lets servers
        /// learn the caller's identity without acting as it.
        /// </summary>
        public enum RpcImpLevel
        {
            Default = 0,
            Anonymous = 1,
            Identify = 2,
            Impersonate = 3,
            Delegate = 4
        }

        /// <summary>
        /// Mirrors the COM EOAC capability flags, which combine bitwise; Main passes None.
        /// </summary>
        public enum EoAuthnCap
        {
            None = 0,
            MutualAuth = 0x1,
            StaticCloaking = 0x20,
            DynamicCloaking = 0x40,
            AnyAuthority = 0x80,
            MakeFullSIC = 0x100,
            Default = 0x800,
            SecureRefs = 0x2,
            AccessControl = 0x4,
            AppID = 0x8,
            Dynamic = 0x10,
            RequireFullSIC = 0x200,
            AutoImpersonate = 0x400,
            NoCustomMarshal = 0x2000,
            DisableAAA = 0x1000
        }

        /// <summary>
        /// Both names are relative, so they resolve against the current directory, which Main also
        /// stores as folderPath.
        /// </summary>
        private const string ResponseFile = "response";
        private const string ResponseAvailableFile = "responseavailable";

        /// <summary>
        /// Main waits on this object, and both the Quit request and the idle check pulse it;
        /// Monitor requires Wait and Pulse to be called while holding the lock, which is why each
        /// call sits inside a lock block.
        /// </summary>
        private static readonly object QuitLock = new object();
        /// <summary>
        /// FileSystemWatcher raises events on thread-pool threads, so handler calls can overlap;
        /// this lock handles one request at a time and keeps two requests from writing the shared
        /// response and marker files together.
        /// </summary>
        private static readonly object EventLock = new object();
        private static GuestLogProvider? logger;
        private static string lastRequest = "";
        private static string folderPath = null!;

        private static Timer? heartbeatTimer;
        /// <summary>
        /// Set for each request that names a non-empty method other than Quit, and read by the
        /// heartbeat timer to decide when the agent has been idle too long.
        /// </summary>
        private static DateTime lastHeartbeatTime = DateTime.Now;

        /// <summary>
        /// Returns an HRESULT as an int; Main only logs it.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int CoInitializeSecurity(
            IntPtr pVoid,
            int cAuthSvc,
            IntPtr asAuthSvc,
            IntPtr pReserved1,
            RpcAuthnLevel level,
            RpcImpLevel impers,
            IntPtr pAuthList,
            EoAuthnCap dwCapabilities,
            IntPtr pReserved3);

        /// <summary>
        /// Does nothing until Main has created the logger, so messages before that, or after a
        /// failed logger construction, are dropped.
        /// </summary>
        private static void Log(string methodName, string message, Exception? e = null)
        {
            if (logger == null) return;

            var msgPre = logger.GetTypeMethodLabel("GuestHelper", methodName);

            if (e == null)
            {
                logger.Trace(msgPre, message);
            }
            else
            {
                logger.Trace(msgPre, message, e);
            }
        }

        /// <summary>
        /// The empty marker is written only after the response bytes, so once the marker exists the
        /// response file is already complete. Both files are overwritten if present.
        /// </summary>
        private static void Respond(byte[] response)
        {
            Log("Respond", "Writing response");
            File.WriteAllBytes(ResponseFile, response);

            File.WriteAllBytes(ResponseAvailableFile, new byte[0]);

            Log("Respond", "Request processed");
        }

        /// <summary>
        /// Encoding.ASCII turns any non-ASCII character into '?'.
        /// </summary>
        private static void Respond(string response)
        {
            Respond(Encoding.ASCII.GetBytes(response));
        }

        private static void FileEventHandler(object? sender, FileSystemEventArgs e)
        {
            Log("FileEventHandler", "Received request");
            var request = Path.GetFileName(e.FullPath);

            if (request != null)
            {
                request = request.Trim();
                Log("FileEventHandler", $"Request filename: {request}");

                Log("FileEventHandler", "Acquiring lock...");
                lock (EventLock)
                {
                    // Windows tends to send multiple events for a single file modification, which leads to multiple method invocations.
                    // To prevent this a check is made if multiple events were received for the same file, and if so, they are ignored.
                    if (e.FullPath == lastRequest)
                    {
                        Log("FileEventHandler", "Repeated request: " + request);
                        return;
                    }

                    Log("FileEventHandler", "Lock acquired");
                    Log("FileEventHandler", "Deleting request file");

                    // Retries until the delete succeeds. The counter starts at 20 and the loop
                    // gives up once it goes below 1, so at most 22 attempts are made, with a 500 ms
                    // pause after each failure. Giving up writes an error response and leaves the
                    // handler.
                    var retryCount = 20;
                    while (true)
                    {
                        try
                        {
                            FileOp.SafeDelete(e.FullPath, true);
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log("FileEventHandler", "Cannot delete file: ", ex);
                            Thread.Sleep(500);
                        }

                        if (retryCount-- < 1)
                        {
                            Log("FileEventHandler", "Cannot delete request file:" + e.FullPath);
                            Respond("ERROR\nCANNOT DELETE REQUEST FILE");
                            return;
                        }
                    }

                    Log("FileEventHandler", "Deleted request file");

                    // The extension is found case-insensitively by searching a lowercased copy,
                    // but the substring is taken from the original name, so the method name keeps
                    // its case; for "GetInfo.Request" the index is 7 and the method name becomes
                    // "GetInfo".
                    var reqIdx = request.ToLowerInvariant().LastIndexOf(".request", StringComparison.Ordinal);

                    if (reqIdx < 0)
                    {
                        Log("FileEventHandler", "Request file did not have a .request extension");
                        Respond("ERROR\nNOT A REQUEST FILE");
                        return;
                    }

                    request = request.Substring(0, reqIdx);
                    Log("FileEventHandler", $"Requested method: {request}");

                    // A file named just ".request" gives index 0 and so an empty name.
                    if (request == "")
                    {
                        Log("FileEventHandler", "Empty method name requested");
                        Respond("ERROR\nMETHOD NAME WAS NOT SPECIFIED");
                        return;
                    }

                    // The comparison is case-sensitive, so "quit.request" is not a quit command
                    // and goes through the method lookup instead. No response is written here;
                    // Main writes "QUIT" once it wakes.
                    if (request == "Quit")
                    {
                        Log("FileEventHandler", "Quit request received");
                        lock (QuitLock)
                        {
                            Monitor.Pulse(QuitLock);
                        }

                        return;
                    }

                    // Set before the method is looked up, so even a request for an unknown method
                    // counts as activity for the idle check.
                    lastHeartbeatTime = DateTime.Now;

                    // Only public instance methods are searched, and the first with a byte[]
                    // return and an exactly matching, case-sensitive name wins; parameters are not
                    // checked.
                    var methods = MiniProviderFactory.RequestHandler(logger, folderPath).GetType()
                                                     .GetMethods(BindingFlags.Instance | BindingFlags.Public);

                    MethodInfo? method = null;

                    foreach (var methodInfo in methods)
                    {
                        if (methodInfo.ReturnType == typeof(byte[]) && methodInfo.Name == request)
                        {
                            method = methodInfo;
                            break;
                        }
                    }

                    if (method == null)
                    {
                        Log("FileEventHandler", "Requested method was not found");
                        Respond("ERROR\nREQUESTED METHOD WAS NOT FOUND");
                        return;
                    }

                    var responseFilePath = Path.Combine(folderPath, ResponseAvailableFile);

                    // The request file is already deleted at this point, so a request arriving
                    // while an earlier marker is still present is dropped without any response.
                    if (FileOp.Exists(responseFilePath))
                    {
                        Log("FileEventHandler", "A response file already exists");
                        Log("FileEventHandler", "Ignoring this request");
                        return;
                    }

                    Log("FileEventHandler", "Invoking requested method");
                    byte[] response;
                    try
                    {
                        // Invoked with no arguments, so a matched method that takes parameters
                        // throws and ends up as REQUESTED METHOD FAILED. The same happens when the
                        // method itself throws, because Invoke wraps that exception in
                        // TargetInvocationException.
                        response = (byte[])method.Invoke(MiniProviderFactory.RequestHandler(logger, folderPath), new object[0])!;
                    }
                    catch (Exception ex)
                    {
                        Log("FileEventHandler", "Requested method threw an exception", ex);
                        Respond("ERROR\nREQUESTED METHOD FAILED");
                        return;
                    }
                    Respond(response);
                    Log("FileEventHandler", "Finished executing requested method");
                }
            }

            Log("FileEventHandler", "Request processed");
        }

        private static void FswatcherDelete(object o, FileSystemEventArgs e)
        {
            // Lowercasing before the EndsWith check makes names such as "X.DELETED" match as well.
            var fileName = Path.GetFileName(e.FullPath.ToLowerInvariant().Trim());

            // The existence check skips events for a file that is already gone, such as a second
            // event for a file an earlier event removed.
            if (!fileName.EndsWith(".deleted") || !File.Exists(e.FullPath)) return;

            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "deleting file: " + e.FullPath);
                File.Delete(e.FullPath);
            }
            catch
            {
                // Failures are only logged; the file stays until another event for it arrives.
                Log(MethodBase.GetCurrentMethod().Name, "failed to delete file: " + e.FullPath);
            }
        }

        private static void Main()
        {
            var methodName = MethodInfo.GetCurrentMethod().Name;

            try
            {
                // The agent must be started with its exchange folder as the current directory,
                // because everything else depends on it, including the relative response file
                // names.
                folderPath = Directory.GetCurrentDirectory();
                logger = new GuestLogProvider(Path.Combine(folderPath, "main.log"));

                Log(methodName, "Initializing guest agent");
                Log(methodName, "Folder path = " + folderPath);

                // A cAuthSvc of -1 lets COM choose the authentication services. The call sets
                // process-wide COM security, and a failing HRESULT is only logged, so startup
                // continues.
                var result = CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero,
                    RpcAuthnLevel.PktPrivacy, RpcImpLevel.Identify, IntPtr.Zero, EoAuthnCap.None, IntPtr.Zero);

                Log(methodName, "CoInitializeSecurity result = " + result);
            }
            catch (Exception ex)
            {
                // Startup continues even when this block fails; if the logger was not created,
                // later Log calls do nothing.
                Log(methodName, "Exception in Main Method while initialising", ex);
            }

            try
            {
                Log(methodName, "Starting Heartbeat Timer");

                lastHeartbeatTime = DateTime.Now;
                // Ticks come every five minutes, and the agent quits only after more than twenty
                // idle minutes. If the last request came at minute 0, ticks at 5, 10 and 15 find
                // recent activity, and shutdown happens at the first tick that finds more than
                // twenty minutes elapsed, between twenty and twenty-five minutes after that
                // request.
                heartbeatTimer = new Timer
                {
                    AutoReset = true,
                    Interval = 5 * 60 * 1000
                };

                heartbeatTimer.Elapsed += HeartbeatTimerOnElapsed;
                heartbeatTimer.Enabled = true;

                Log(methodName, "Deleting any request files that may have come in before process started");
                // Files already present before the watcher starts raise no Created events, so they
                // are removed here unprocessed rather than left behind.
                var requestFiles = FileOp.GetFilePattern(folderPath, "*.request");

                foreach (var file in requestFiles)
                {
                    Log(methodName, "Deleting: " + file);
                    FileOp.SafeDelete(file, true);
                }

                Log(methodName, "Starting FileSystemWatcher");
                // Both watchers are disposed when the using block ends, after Main wakes from the
                // wait.
                using (var deleteWatcher = new FileSystemWatcher(folderPath, "*.deleted"))
                using (var watcher = new FileSystemWatcher(folderPath, "*.request"))
                {
                    deleteWatcher.Created += FswatcherDelete;
                    deleteWatcher.Changed += FswatcherDelete;
                    deleteWatcher.EnableRaisingEvents = true;

                    // Only Created is handled for requests, so rewriting an existing request file
                    // does not trigger another call.
                    watcher.Created += FileEventHandler;
                    Log(methodName, "Enabling events on the FileSystemWatcher");
                    watcher.EnableRaisingEvents = true;

                    Log(methodName, "Guest agent startup successful\n");

                    //block until we get a QUIT file
                    lock (QuitLock)
                    {
                        // Blocks until a Quit request or the idle check calls Monitor.Pulse.
                        Monitor.Wait(QuitLock);
                    }

                    watcher.Created -= FileEventHandler;
                }

                if (heartbeatTimer != null)
                {
                    try
                    {
                        heartbeatTimer.Enabled = false;
                        heartbeatTimer.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log(MethodBase.GetCurrentMethod()!.Name, "Heartbeat dispose exception", ex);
                    }
                }

                Log(methodName, "Quitting guest agent");
                // Written after the watchers are disposed; this QUIT response overwrites any
                // earlier response and marker.
                Respond("QUIT");
                Log(methodName, "Quit complete");
            }
            catch (Exception ex)
            {
                Log(methodName, "EXCEPTION IN MAIN METHOD", ex);
            }
            finally
            {
                // Disposed in finally so the log is closed even when the main block throws.
                if (logger != null)
                {
                    logger.Dispose();
                }
            }
        }

        private static void HeartbeatTimerOnElapsed(object? sender, ElapsedEventArgs elapsedEventArgs)
        {
            try
            {
                // Elapsed runs on a thread-pool thread and compares the current time with
                // lastHeartbeatTime, which the request handler sets. For example, a request 21
                // minutes ago gives TotalMinutes 21, which exceeds 20 and wakes Main to quit.
                var timeSpan = DateTime.Now.Subtract(lastHeartbeatTime);

                //no activity in the guest agent for more than the interval, then stop the service
                if (timeSpan.TotalMinutes > 20)
                {
                    Log(MethodBase.GetCurrentMethod()!.Name, "DID NOT RECEIVE HEARTBEAT IN MORE THAN 20 MIN... QUITTING");

                    lock (QuitLock)
                    {
                        Monitor.Pulse(QuitLock);
                    }
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod()!.Name, "Recent heartbeat found.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught here, so a failing check is only logged and the timer
                // keeps ticking.
                Log(MethodBase.GetCurrentMethod()!.Name, "Heartbeat exception", ex);
            }
        }
    }
}
