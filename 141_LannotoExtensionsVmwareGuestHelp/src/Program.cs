/*
 * Runs an agent that answers requests passed as files in its working directory. A new "*.request"
 * file is deleted, and its base name is taken as the name of a parameterless public method
 * returning byte[] on a handler from MiniProviderFactory. The method's bytes go to "response",
 * followed by an empty "responseavailable" marker. Main sets up COM security, a logger, a
 * heartbeat timer and two FileSystemWatchers, then blocks on QuitLock until a "Quit" request or a
 * stale heartbeat pulses it; it then writes a "QUIT" response and disposes the logger.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Lannoto.Extensions.VmwareGuestHelper
{
    internal class Program
    {
        #region CoInitializeSecurity Related Code
        /// <summary>
        /// Values count up from 0 to 6 in the same order as the COM RPC authentication levels, so
        /// the enum can be passed straight to CoInitializeSecurity.
        /// </summary>
        public enum RpcAuthnLevel
        {
            Default = 0,
            None,
            Connect,
            Call,
            Pkt,
            PktIntegrity,
            PktPrivacy
        }

        public enum RpcImpLevel
        {
            Default = 0,
            Anonymous,
            Identify,
            Impersonate,
            Delegate
        }

        /// <summary>
        /// Bit flags for the COM authentication capabilities argument; values can be combined with
        /// bitwise OR, and Main passes None.
        /// </summary>
        public enum EoAuthnCap
        {
            None = 0x00,
            MutualAuth = 0x01,
            StaticCloaking = 0x20,
            DynamicCloaking = 0x40,
            AnyAuthority = 0x80,
            MakeFullSIC = 0x100,
            Default = 0x800,
            SecureRefs = 0x02,
            AccessControl = 0x04,
            AppID = 0x08,
            Dynamic = 0x10,
            RequireFullSIC = 0x200,
            AutoImpersonate = 0x400,
            NoCustomMarshal = 0x2000,
            DisableAAA = 0x1000
        }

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
            IntPtr pReserved3
        );
        #endregion

        /// <summary>
        /// Monitor object shared by Main, which waits on it, and by the Quit request and the
        /// heartbeat check, which pulse it to end the process.
        /// </summary>
        private static readonly object QuitLock = new object();
        /// <summary>
        /// Serializes request handling, since watcher events can arrive on several threads at once.
        /// </summary>
        private static readonly object EventLock = new object();
        private const string ResponseFile = "response";
        private const string ResponseAvailableFile = "responseavailable";

        private static GuestLogProvider? logger;

        private static string lastRequest = "";

        #region HEARTBEAT
        /// <summary>
        /// Refreshed when a request gets as far as method lookup and when the timer starts; the
        /// timer compares it against the current time.
        /// </summary>
        private static DateTime lastHeartbeatTime = DateTime.Now;
        private static string folderPath;
        private static Timer heartbeatTimer;
        #endregion

        /// <summary>
        /// Does nothing until Main has created the logger, so calls before that point are silently
        /// dropped.
        /// </summary>
        private static void Log(string methodName, string message, Exception? e = null)
        {
            if (logger == null) {return;}

            var th = logger.GetTypeMethodLabel("GuestHelper", methodName);
            if (e == null)
            {
                logger.Trace(th, message);
            }
            else
            {
                logger.Trace(th, message, e);
            }
        }

        /// <summary>
        /// The response is written before the empty marker file, so whoever waits for the marker
        /// finds the response already complete. Both paths are relative to the process's current
        /// directory.
        /// </summary>
        private static void Respond(byte[] response)
        {
            // write the response file
            Log(nameof(Respond), "Writing response");
            File.WriteAllBytes(ResponseFile, response);

            // write the response available file
            File.WriteAllBytes(ResponseAvailableFile, new byte[0]);
            Log(nameof(Respond), "Request processed");
        }

        private static void Respond(string response)
        {
            // Encoding.ASCII replaces any non-ASCII character with '?'.
            Respond(System.Text.Encoding.ASCII.GetBytes(response));
        }

        private static void FileEventHandler(object? sender, FileSystemEventArgs e)
        {
            Log(nameof(FileEventHandler), "Received request");
            var filename = Path.GetFileName(e.FullPath);

            // Path.GetFileName returns null only for a null path.
            if (filename == null)
            {
                Log(nameof(FileEventHandler), "Request processed");
                return;
            }

            var requestedMethod = filename.Trim();
            Log(nameof(FileEventHandler), String.Format("Request filename: {0}", requestedMethod));

            Log(nameof(FileEventHandler), "Acquiring lock...");
            // Everything from deletion to response happens under EventLock, so two requests never
            // write the response files at the same time.
            lock (EventLock)
            {
                if (e.FullPath == lastRequest)
                {
                    Log(nameof(FileEventHandler), "Repeated request: " + requestedMethod);
                    return;
                }
                Log(nameof(FileEventHandler), "Lock acquired");

                // delete the request file so we don't process it again
                Log(nameof(FileEventHandler), "Deleting request file");
                // The post-decrement loop tests 20, 19 … 0, giving 21 delete attempts with 500 ms
                // pauses between failures.
                int retries = 20;
                while (retries-- >= 0)
                {
                    try
                    {
                        FileOp.SafeDelete(e.FullPath, true);
                        break;
                    }
                    catch (Exception q)
                    {
                        Log(nameof(FileEventHandler), "Cannot delete file: ", q);
                        Thread.Sleep(500);
                    }
                    // Reached only after the 21st failure, when retries has dropped to -1; the
                    // error is answered instead of thrown on the watcher's thread.
                    if (retries < 0)
                    {
                        Log(nameof(FileEventHandler), "Cannot delete request file:" + e.FullPath);
                        Respond("ERROR\nCANNOT DELETE REQUEST FILE");
                        return;
                    }
                }
                Log(nameof(FileEventHandler), "Deleted request file");


                // strip the .request and make sure that this is really a request and not some garbage request
                Int32 requestIndex = requestedMethod.ToLowerInvariant().LastIndexOf(".request", StringComparison.Ordinal);
                if (requestIndex < 0)
                {
                    Log(nameof(FileEventHandler), "Request file did not have a .request extension");
                    Respond("ERROR\nNOT A REQUEST FILE");
                    return;
                }

                // A file named just ".request" yields index 0 and so an empty method name, which
                // the next check rejects.
                requestedMethod = requestedMethod.Substring(0, requestIndex);

                Log(nameof(FileEventHandler), String.Format("Requested method: {0}", requestedMethod));

                // make sure the requested method is not the empty string
                if (requestedMethod == "")
                {
                    Log(nameof(FileEventHandler), "Empty method name requested");
                    Respond("ERROR\nMETHOD NAME WAS NOT SPECIFIED");
                    return;
                }

                // The method-name comparison is case-sensitive, so "quit.request" falls through to
                // method lookup instead of quitting.
                if (requestedMethod == "Quit")
                {
                    Log(nameof(FileEventHandler), "Quit request received");
                    // QuitLock is taken inside EventLock here. Pulsing wakes Main's Wait, and Main
                    // writes the QUIT response itself, so no response is written from this branch.
                    lock (QuitLock)
                    {
                        Monitor.Pulse(QuitLock);
                        //Returning to not send QUIT to the console.
                        return;
                    }
                }

                lastHeartbeatTime = DateTime.Now;
                // A new handler is created for each request. The method must be public, non-static
                // and return byte[]. Names are matched exactly, and the first match wins when
                // overloads share a name.
                var requestHandler = MiniProviderFactory.RequestHandler(logger, folderPath);
                MethodInfo method = null;

                foreach (MethodInfo m in requestHandler.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (m.ReturnType == typeof(byte[]) && m.Name == requestedMethod)
                    {
                        method = m;
                        break;
                    }
                }

                // make sure we can find the requested method
                if (method == null)
                {
                    Log(nameof(FileEventHandler), "Requested method was not found");
                    Respond("ERROR\nREQUESTED METHOD WAS NOT FOUND");
                    return;
                }

                // The marker still being present means the previous response has not been
                // collected. The request file is already deleted at this point, so the request is
                // dropped without an answer.
                var tempRepPath = Path.Combine(folderPath, ResponseAvailableFile);
                // if there is already a response file then don't write another (ignore this request)
                if (FileOp.Exists(tempRepPath))
                {
                    Log(nameof(FileEventHandler), "A response file already exists");
                    Log(nameof(FileEventHandler), "Ignoring this request");
                    return;
                }

                // invoke the requested method
                Log(nameof(FileEventHandler), "Invoking requested method");
                byte[] response;
                try
                {
                    // Invoke passes an empty argument array, so a matching method that takes
                    // parameters throws here and is reported as a failed method.
                    response = (byte[])method.Invoke(requestHandler, new object[] { });
                }
                catch (Exception ex)
                {
                    Log(nameof(FileEventHandler), "Requested method threw an exception", ex);
                    Respond("ERROR\nREQUESTED METHOD FAILED");
                    return;
                }
                Respond(response);
                Log(nameof(FileEventHandler), "Finished executing requested method");
            }

            Log(nameof(FileEventHandler), "Request processed");
        }

        private static void FswatcherDelete(object o, FileSystemEventArgs e)
        {
            // Both Created and Changed are routed here, so the name is checked again in lower
            // case, and a file already removed by an earlier event is skipped.
            if (!Path.GetFileName(e.FullPath.ToLowerInvariant().Trim()).EndsWith(".deleted")) {return;}
            if (!File.Exists(e.FullPath)) {return;}
            try
            {
                Log(nameof(FswatcherDelete), "deleting file: " + e.FullPath);
                // A failed delete is only logged; the next Created or Changed event for the file
                // tries again.
                File.Delete(e.FullPath);
            }
            catch
            {
                Log(nameof(FswatcherDelete), "failed to delete file: " + e.FullPath);
            }
        }

        private static void Main()
        {
            var methodName = MethodInfo.GetCurrentMethod().Name;
            try
            {
                // All request, response and log files live in the directory the process was
                // started from.
                folderPath = Directory.GetCurrentDirectory();

                logger = new GuestLogProvider(Path.Combine(folderPath, "main.log"));
                Log(methodName, "Initializing guest agent");
                Log(methodName, "Folder path = " + folderPath);

                // you should be able to call CoInitializeSecurity here instead of running downlevel
                int result = CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero,
                    RpcAuthnLevel.PktPrivacy, RpcImpLevel.Identify, IntPtr.Zero, EoAuthnCap.None, IntPtr.Zero);
                Log(methodName, "CoInitializeSecurity result = " + result);
            }
            catch (Exception e)
            {
                Log(methodName, "Exception in Main Method while initialising", e);
            }

            try
            {


                //INITIALISE HEARTBEAT validity...
                Log(methodName, "Starting Heartbeat Timer");
                lastHeartbeatTime = DateTime.Now;

                heartbeatTimer = new Timer();
                heartbeatTimer.AutoReset = true;
                // The timer fires every five minutes; the quit decision uses the separate
                // 20-minute threshold checked in the handler.
                heartbeatTimer.Interval = 300000; // milliseconds
                heartbeatTimer.Elapsed += HeartbeatTimerOnElapsed;
                heartbeatTimer.Enabled = true;

                // delete any pending requests in case they were leftover from a previous invocation
                Log(methodName, "Deleting any request files that may have come in before process started");

                // Request files left from an earlier run are deleted unanswered, so only requests
                // arriving after startup are served.
                var trReq = FileOp.GetFilePattern(folderPath, "*.request");

                foreach (string reqFile in trReq)
                {
                    Log(methodName, "Deleting: " + reqFile);
                    FileOp.SafeDelete(reqFile, true);
                }

                // add a watcher on the passed in folder to catch new requests
                Log(methodName, "Starting FileSystemWatcher");
                // add a watcher on the passed in folder to catch DELETE requests
                using (FileSystemWatcher fswatcherDelete = new FileSystemWatcher(folderPath, "*.deleted"))
                using (FileSystemWatcher fswatcher = new FileSystemWatcher(folderPath, "*.request"))
                {
                    // Files ending in ".deleted" are removed as soon as they are created or
                    // changed.
                    fswatcherDelete.Created += FswatcherDelete;
                    fswatcherDelete.Changed += FswatcherDelete;
                    fswatcherDelete.EnableRaisingEvents = true;

                    // Only creation raises a request; rewriting an existing request file does not
                    // trigger it again.
                    fswatcher.Created += FileEventHandler;
                    Log(methodName, "Enabling events on the FileSystemWatcher");
                    fswatcher.EnableRaisingEvents = true;

                    Log(methodName, "Guest agent startup successful\n");

                    // wait until we should quit
                    lock (QuitLock)
                    {
                        // Wait releases QuitLock while blocked and resumes after a Pulse from the
                        // Quit branch or the heartbeat handler.
                        Monitor.Wait(QuitLock);
                    }
                    // The handler is detached before the watchers are disposed at the end of the
                    // using block, so no new request starts during shutdown.
                    fswatcher.Created -= FileEventHandler;
                }

                if (heartbeatTimer != null)
                {
                    try
                    {
                        heartbeatTimer.Enabled = false;
                        heartbeatTimer.Dispose();
                    }
                    catch (Exception ehbtimer)
                    {
                        Log(MethodInfo.GetCurrentMethod().Name, "Heartbeat dispose exception", ehbtimer);
                    }
                }

                Log(methodName, "Quitting guest agent");
                // The final QUIT answer uses the same response and marker files as normal
                // requests.
                Respond("QUIT");
                Log(methodName, "Quit complete");
            }
            catch (Exception e)
            {
                Log(methodName, "EXCEPTION IN MAIN METHOD", e);
            }
            finally
            {
                if (logger != null)
                {
                    logger.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread, and any exception is logged and swallowed so the timer keeps
        /// firing.
        /// </summary>
        private static void HeartbeatTimerOnElapsed(object? sender, ElapsedEventArgs elapsedEventArgs)
        {
            try
            {
                TimeSpan ts = DateTime.Now.Subtract(lastHeartbeatTime);
                // With a five-minute interval, the quit fires on the first tick after 20 minutes
                // without a request. For example, a last request at 0:00 would be noticed at
                // roughly 0:20 to 0:25.
                if (ts.TotalMinutes > 20)
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "DID NOT RECEIVE HEARTBEAT IN MORE THAN 20 MIN... QUITTING");
                    lock (QuitLock)
                    {
                        Monitor.Pulse(QuitLock);
                    }
                }
                else
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "Recent heartbeat found.");
                }
            }
            catch (Exception e)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Heartbeat exception", e);
            }

        }

    }
}
