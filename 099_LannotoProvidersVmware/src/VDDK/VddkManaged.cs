/*
 * Wraps the native library vddkcs.dll as static methods that initialize it, connect to a host,
 * open and close a virtual disk, read and write 512-byte sectors, and query transport modes and
 * error text. Initialize, Deinitialize, Connect, Disconnect, Open and Close never call native code
 * on the caller's thread. Each of them builds a request, queues it under locks[0], and blocks
 * until the one background thread started by the static constructor has made the native call and
 * signalled the request. Read, Write and CurrentTransportMode call native code directly and are
 * serialized per connection ID through locks[connectionID], so different connections can transfer
 * data at the same time. The ID that Connect returns is what the other connection methods take. A
 * native failure comes back as an Errors byte and is raised as a VddkException carrying the enum
 * member's name, while the numeric VIX code goes out through out parameters.
 */
namespace Lannoto.Providers.Vmware.VDDK
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// C# wrapper around Vmware's Virtual Disk Development Kit (VDDK)
    /// Uses a C++ .NET wrapper around Vmware's Virtual Disk Development Kit
    /// </summary>
    public class VddkManaged
    {
        #region Private Static Fields

        /// <summary>
        /// Longest time a caller blocks waiting for the serialization thread: 12 × 60 × 60 × 1000 =
        /// 43,200,000 ms, which fits in an int and is passed to Monitor.Wait. Once it passes, the
        /// public method throws TimeoutException.
        /// </summary>
        private static int WaitTimeout = 12 * 60 * 60 * 1000;    //12 hours
        private static readonly byte[] buffer = new byte[32 * 1024 * 1024 / 16];    //V2V: 2MB
        /// <summary>
        /// Bytes per sector. Read and Write multiply the sector count by it to check the buffer is
        /// large enough, e.g. 4096 sectors need 4096 × 512 = 2,097,152 bytes.
        /// </summary>
        private const int VIXDISKLIB_SECTOR_SIZE = 512;

        #endregion

        #region Private Static Native (Import) Methods

        /// <summary>
        /// Returns the native connection limit as a byte. The static constructor reads it once to
        /// set MaximumConnections and size the locks array.
        /// </summary>
        [DllImport("vddkcs.dll", EntryPoint = "get_connection_limit", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern byte get_connection_limit();

        /// <summary>
        /// Every import except get_connection_limit and exit_vddk returns Errors marshaled as one
        /// byte (U1), which matches the byte-backed enum. Strings go out as ANSI LPStr, and the VIX
        /// code comes back through errorCode.
        /// </summary>
        [DllImport("vddkcs.dll", EntryPoint = "init", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern Errors init([MarshalAs(UnmanagedType.LPStr)] string dllPath,
                                  [MarshalAs(UnmanagedType.LPStr)] string configPath,
                                  [MarshalAs(UnmanagedType.LPStr)] string logFilePath,
                                  out ulong errorCode);

        /// <summary>
        /// Read-only connect that fills connectionID with the slot the native side picked. It is
        /// called only from the serialization thread, which passes vmMoref with "moref=" in front.
        /// </summary>
        [DllImport("vddkcs.dll", EntryPoint = "connect_host", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern Errors connect_host([MarshalAs(UnmanagedType.LPStr)] string servername,
                                          [MarshalAs(UnmanagedType.LPStr)] string username,
                                          [MarshalAs(UnmanagedType.LPStr)] string password,
                                          [MarshalAs(UnmanagedType.LPStr)] string snapshotMoref,
                                          [MarshalAs(UnmanagedType.LPStr)] string vmMoref,
                                          bool isVCenter,
                                          [MarshalAs(UnmanagedType.LPStr)] string SSLThumbprint,
                                          [MarshalAs(UnmanagedType.LPStr)] string connectionmethod,
                                          uint port,
                                          out byte connectionID,
                                          out ulong errorCode);

        /// <summary>
        /// Same parameters as connect_host. The serialization thread calls this one when the
        /// ConnectRequest has read_only set to false.
        /// </summary>
        [DllImport("vddkcs.dll", EntryPoint = "connect_host_write", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern Errors connect_host_write([MarshalAs(UnmanagedType.LPStr)] string servername,
                                                [MarshalAs(UnmanagedType.LPStr)] string username,
                                                [MarshalAs(UnmanagedType.LPStr)] string password,
                                                [MarshalAs(UnmanagedType.LPStr)] string snapshotMoref,
                                                [MarshalAs(UnmanagedType.LPStr)] string vmMoref,
                                                bool isVCenter,
                                                [MarshalAs(UnmanagedType.LPStr)] string SSLThumbprint,
                                                [MarshalAs(UnmanagedType.LPStr)] string connectionmethod,
                                                uint port,
                                                out byte connectionID,
                                                out ulong errorCode);

        /// <summary>
        /// Read-only open on an existing connection. The serialization thread chooses it or
        /// open_disk_write from OpenRequest.read_only.
        /// </summary>
        [DllImport("vddkcs.dll", EntryPoint = "open_disk", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern Errors open_disk(byte connectionID, [MarshalAs(UnmanagedType.LPStr)] string vmdkpath, out ulong errorCode);

        [DllImport("vddkcs.dll", EntryPoint = "open_disk_write", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern Errors open_disk_write(byte connectionID, [MarshalAs(UnmanagedType.LPStr)] string vmdkpath, out ulong errorCode);

        /// <summary>
        /// Runs only on the serialization thread, reached through Close.
        /// </summary>
        [DllImport("vddkcs.dll", EntryPoint = "close_disk", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern Errors close_disk(byte connectionID, out ulong errorCode);

        /// <summary>
        /// Receives a raw pointer into a managed array that Read pins with fixed. Read passes its
        /// sector count as the third argument and holds locks[connectionID] during the call.
        /// </summary>
        [DllImport("vddkcs.dll", EntryPoint = "read", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        static unsafe extern Errors read(byte connectionID, ulong startsector, ulong endsector, byte* data, out ulong errorCode);

        /// <summary>
        /// Counterpart of read for Write, called under the same per-connection lock with a pinned
        /// array.
        /// </summary>
        [DllImport("vddkcs.dll", EntryPoint = "write", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        static unsafe extern Errors write(byte connectionID, ulong startsector, ulong endsector, byte* data, out ulong errorCode);

        /// <summary>
        /// Fills data with at most len bytes of text. Callers pass a TextBufferSize array and
        /// decode it with TextFromBuffer.
        /// </summary>
        [DllImport("vddkcs.dll", EntryPoint = "current_transport_method", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        static unsafe extern Errors current_transport_method(byte connectionID, byte* data, uint len);

        /// <summary>
        /// Takes no connection ID. AvailableTransportModes calls it without taking any lock.
        /// </summary>
        [DllImport("vddkcs.dll", EntryPoint = "list_transport_modes", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        static unsafe extern Errors list_transport_modes(byte* data, uint len);

        /// <summary>
        /// Looks up text for a VIX code. TranslateVixErrorCode turns any non-NONE result into an
        /// empty string instead of throwing.
        /// </summary>
        [DllImport("vddkcs.dll", EntryPoint = "get_error_text", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        static unsafe extern Errors get_error_text(ulong code, byte* data, uint len);

        /// <summary>
        /// Runs only on the serialization thread, reached through Disconnect.
        /// </summary>
        [DllImport("vddkcs.dll", EntryPoint = "disconnect", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern Errors disconnect(byte connectionID, out ulong errorCode);

        /// <summary>
        /// Returns nothing, so Deinitialize can report only an exception thrown by the call, never
        /// an error code.
        /// </summary>
        [DllImport("vddkcs.dll", EntryPoint = "exit_vddk", CharSet = CharSet.Ansi)]
        static extern void exit_vddk();

        #endregion

        #region Internal Static Properties

        //Get the max simultaneous connections (a constant)
        /// <summary>
        /// Max number of parallel connections, including the 0th connection which is always invalid
        /// For n connections, array size should be n+1 to account for the 0th connection
        /// </summary>
        public static byte MaximumConnections
        {
            get;
            // Assigned only in the static constructor, from get_connection_limit. Valid connection
            // IDs run from 1 to this value, and every method that takes an ID checks that range
            // first.
            private set;
        }

        #endregion

        #region Public Static Methods

        /// <summary>
        /// Determines the SSL thumbprint of the VDDK host of the given session.
        /// </summary>
        /// <param name="session">Session through which the given virtual machine is accessible.</param>
        /// <param name="virtualMachineMor">The virtual machine whose thumbprint will be retrieved.</param>
        /// <param name="hostOs">Operating system of the host through which the given virtual machine is
        /// accessible.</param>
        /// <param name="forceVShpere65SslThumbprintRetrievalMode">
        /// <see langword="true" /> if the VSphere 6.5 thumbprint retrieval mode should be used.
        /// </param>
        /// <returns>Thumbprint in textual form consisting of hexadecimal octets with colons between
        /// them. E.g. "30:71:64:06:2f:40:f7:2e:f4:e5:c8:d3:52:64:e5:a8:27:ee:d0:e0"</returns>
        public static string RetrieveSslThumbprint(SessionManager session, Vim25Api.ManagedObjectReference virtualMachineMor, Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType hostOs, bool forceVShpere65SslThumbprintRetrievalMode)
        {
            // Fetches the certificate thumbprint of the endpoint built from session.VddkHost and
            // session.VimPort, formatted with the invariant culture. The result goes to
            // InsertStringAtInterval with ":" and an interval of 2 to produce the colon-separated
            // octets described above.
            return Lannoto.Base.Utilities.String.StringUtilities.InsertStringAtInterval(Base.Utilities.Networking.NetworkingUtilities.GetSSLCertificateThumbprint(FormattableString.Invariant($"{session.VddkHost}:{session.VimPort}")), ":", 2);
        }

        #endregion

        #region Private Serialize VDDK Stuff

        /// <summary>
        /// One monitor per connection slot, plus slot 0. locks[0] guards vddkSerializeQueue and is
        /// the monitor the serialization thread waits on, while locks[n] serializes native read,
        /// write and transport-mode calls on connection n.
        /// </summary>
        readonly static object[] locks;
        /// <summary>
        /// Single worker that runs each queued native call in arrival order. It is a background
        /// thread, so it does not keep the process alive at exit.
        /// </summary>
        static Thread t; //serialisation thread
        /// <summary>
        /// Pending requests. Both producers and the worker touch it only while holding locks[0].
        /// </summary>
        static Queue<VddkRequest> vddkSerializeQueue;

        /// <summary>
        /// Runs before the class is first used, so the connection limit is read and the worker is
        /// running before any public method executes. If get_connection_limit throws here, every
        /// later use of the class fails with TypeInitializationException.
        /// </summary>
        static VddkManaged()
        {
            MaximumConnections = get_connection_limit();
            // For example, a limit of 8 gives 9 locks at indices 0 through 8, so
            // locks[connectionID] exists for every ID that passes the range checks.
            locks = new object[MaximumConnections + 1];   //highest slot index must be MaximumConnections again
            for (int i = 0; i < locks.Length; ++i)
            {
                locks[i] = new object();
            }
            vddkSerializeQueue = new Queue<VddkRequest>();

            // The thread starts last so that locks and the queue already exist when it first takes
            // locks[0].
            t = new Thread(VddkSerializeThread) { IsBackground = true, };
            t.Start();
        }

        private static void VddkSerializeThread()
        {
            // Never exits. Requests are handled one at a time, so a slow native connect delays
            // every request queued behind it.
            while (true)
            {
                VddkRequest request;

                //wait till queue has requests
                lock (locks[0])
                {
                    // Checks the count again after every wake-up, so Dequeue is called only on a
                    // non-empty queue.
                    while (vddkSerializeQueue.Count == 0)
                    {
                        Monitor.Wait(locks[0]);
                    }
                    // Dequeues inside the lock, but the native call below runs after the lock is
                    // released, so other threads can keep enqueueing meanwhile.
                    request = vddkSerializeQueue.Dequeue();
                }

                //process request
                if (request is ConnectRequest)
                {
                    var req = (ConnectRequest)request;

                    // An exception from the native call is stored in req.ex for the waiting caller
                    // to rethrow. The finally block signals the caller on both the success and the
                    // exception path.
                    try
                    {
                        // The VM reference gets its "moref=" prefix here, so callers pass the bare
                        // reference, e.g. "vm-1". read_only selects connect_host or
                        // connect_host_write.
                        req.error = req.read_only ?
                                        connect_host(req.serveraddress, req.username, req.password, req.snapshotMoref, "moref=" + req.vmMoref, req.isVCenter, req.SSLThumbprint, req.transportMode, req.port, out req.connectionID, out req.vixErrorCode)
                                        : connect_host_write(req.serveraddress, req.username, req.password, req.snapshotMoref, "moref=" + req.vmMoref, req.isVCenter, req.SSLThumbprint, req.transportMode, req.port, out req.connectionID, out req.vixErrorCode);
                    }
                    catch (Exception ex)
                    {
                        req.ex = ex;
                    }
                    finally
                    {
                        request.SetRequestReady();
                    }
                }
                else if (request is DisconnectRequest)
                {
                    var req = (DisconnectRequest)request;

                    try
                    {
                        // Disconnect results travel back the same way: error and vixErrorCode on
                        // return, ex on exception.
                        req.error = disconnect(req.connectionID, out req.vixErrorCode);
                    }
                    catch (Exception ex)
                    {
                        req.ex = ex;
                    }
                    finally
                    {
                        request.SetRequestReady();
                    }
                }
                else if (request is OpenRequest)
                {
                    var req = (OpenRequest)request;

                    try
                    {
                        // read_only selects open_disk or open_disk_write for the given connection.
                        req.error = req.read_only ?
                                        open_disk(req.connectionID, req.vmdkPath, out req.vixErrorCode)
                                      : open_disk_write(req.connectionID, req.vmdkPath, out req.vixErrorCode);
                    }
                    catch (Exception ex)
                    {
                        req.ex = ex;
                    }
                    finally
                    {
                        request.SetRequestReady();
                    }
                }
                else if (request is CloseRequest)
                {
                    var req = (CloseRequest)request;

                    try
                    {
                        req.error = close_disk(req.connectionID, out req.vixErrorCode);
                    }
                    catch (Exception ex)
                    {
                        req.ex = ex;
                    }
                    finally
                    {
                        request.SetRequestReady();
                    }
                }
                else if (request is InitializeRequest)
                {
                    var req = (InitializeRequest)request;

                    try
                    {
                        // The three paths go to native code unchanged, and the result goes back to
                        // the thread waiting in Initialize.
                        req.error = init(req.dllPath, req.configPath, req.logFilePath, out req.vixErrorCode);
                    }
                    catch (Exception ex)
                    {
                        req.ex = ex;
                    }
                    finally
                    {
                        request.SetRequestReady();
                    }
                }
                else if (request is DeinitializeRequest)
                {
                    // exit_vddk returns nothing, so ex is the only result this request can carry.
                    try
                    {
                        exit_vddk();
                    }
                    catch (Exception ex)
                    {
                        request.ex = ex;
                    }
                    finally
                    {
                        request.SetRequestReady();
                    }
                }
                else
                {
                    //invalid request type, signal main thread
                    lock (request)
                    {
                        // Pulses without setting requestReady. The caller's WaitForRequestReady
                        // therefore wakes, sees the flag still false, returns false, and the
                        // caller throws TimeoutException without waiting out the full timeout.
                        Monitor.Pulse(request);
                    }
                }
            }
        }

        /// <summary>
        /// Base of every queued request. The caller fills the inputs, and the serialization thread
        /// fills error, vixErrorCode or ex and then calls SetRequestReady. The request object
        /// itself is the monitor both sides lock.
        /// </summary>
        private abstract class VddkRequest
        {
            /// <summary>
            /// Native result, where NONE (0) means success. It stays NONE if the call threw, which
            /// is why callers check ex first.
            /// </summary>
            public Errors error;
            /// <summary>
            /// Copied to the caller's out parameter only when ex is null.
            /// </summary>
            public ulong vixErrorCode;
            public Exception ex;

            //used to signal request is ready to the main thread
            public bool requestReady;

            /// <summary>
            /// Sets the flag before pulsing, so a caller that reaches WaitForRequestReady after
            /// this has run sees true and does not wait. The check stops a second call from pulsing
            /// again.
            /// </summary>
            public void SetRequestReady()
            {
                lock (this)
                {
                    if (!this.requestReady)
                    {
                        this.requestReady = true;
                        Monitor.Pulse(this);
                    }
                }
            }
            /// <summary>
            /// Returns true at once if the request is already signalled, and otherwise waits up to
            /// WaitTimeout. Monitor.Wait returns false on timeout, and the flag check also gives
            /// false when the monitor was pulsed without the request being completed. Callers
            /// already hold lock(req), so this lock is re-entrant, and Monitor.Wait releases the
            /// monitor fully while waiting.
            /// </summary>
            public bool WaitForRequestReady()
            {
                lock (this)
                {
                    if (!this.requestReady)   //if event not already signaled, then wait for it, and check for timeout 
                    {
                        return Monitor.Wait(this, WaitTimeout) && this.requestReady;
                    }
                }
                // Reached only when requestReady was already true on entry.
                return true;
            }
        }

        /// <summary>
        /// The only output beyond the base fields is connectionID. read_only starts as true, but
        /// Connect always sets it from its own argument.
        /// </summary>
        private class ConnectRequest : VddkRequest
        {
            public String serveraddress;        // In format [ESXi host]
            public String username;             // Username.  E.g. "administrator@vsphere.local"
            public String password;             // Pasword.  E.g. "thepassword"
            public String snapshotMoref;        // In format: [VM].  E.g. "vm-1-snapshot-2"
            public String vmMoref;              // In format: [VM].  E.g. "vm-1"
            public bool isVCenter;              // Is the Host represented by the IP a VCenter (if host is a VC, must also conenct to VM's running ESXi server)
            public String SSLThumbprint;
            /// <summary>
            /// Connect fills this with a colon-joined list, or null when no modes were given.
            /// </summary>
            public String transportMode;
            /// <summary>
            /// Passed to native code as given. Connect's default is 0.
            /// </summary>
            public uint port;
            public byte connectionID;   //response
            public bool read_only = true;
        }

        private class DisconnectRequest : VddkRequest
        {
            public byte connectionID;
        }

        private class CloseRequest : VddkRequest
        {
            public byte connectionID;
        }

        /// <summary>
        /// read_only has no initializer and so starts false, but Open always sets it, and its own
        /// default is true.
        /// </summary>
        private class OpenRequest : VddkRequest
        {
            public byte connectionID;
            public string vmdkPath;
            public bool read_only;
        }

        /// <summary>
        /// The three paths are handed to init unchanged on the serialization thread.
        /// </summary>
        private class InitializeRequest : VddkRequest
        {
            public string dllPath;
            public string configPath;
            public string logFilePath;
        }

        /// <summary>
        /// Carries no inputs, and ex is the only result that can be set on it.
        /// </summary>
        private class DeinitializeRequest : VddkRequest
        {
        }

        #endregion

        #region Private Wrapper For Native VDDK Methods

        /// <summary>
        /// Backed by a byte so it matches the one-byte U1 returns of the imports. Members number
        /// from NONE = 0 in declaration order, so the order must stay aligned with the codes the
        /// native side returns. VddkException receives the member name, e.g. "DISK_NOT_OPEN".
        /// </summary>
        internal enum Errors : byte
        {
            NONE,
            INIT_ERROR,
            CONCURRENCY_LIMIT,
            CONNECT_ERROR,
            INVALID_CONNECTION_ID,
            INACTIVE_CONNECTION,
            DISK_ALREADY_OPEN,
            DISK_OPEN_ERROR,
            DISK_CLOSE_ERROR,
            DISK_NOT_OPEN,
            DISK_READ_ERROR,
            DISK_READONLY,
            DISK_WRITE_ERROR,
            NULL_BUFFER,
            ZERO_LENGTH_BUFFER,
            CURRENT_TRANSPORT_METHOD_ERROR,
            LIST_TRANSPORT_MODES_ERROR,
            GET_ERROR_TEXT_ERROR,
            DISCONNECT_ERROR,
            PREPARE_FOR_ACCESS_ERROR,
        };

        #endregion

        #region Public Static Methods
        /// <summary>
        /// Runs init on the serialization thread. It throws TimeoutException after WaitTimeout,
        /// rethrows an exception from the call, and throws VddkException on a non-NONE result. The
        /// out parameter writes straight through to the caller's variable, so the VIX code stays
        /// readable after a VddkException is caught.
        /// </summary>
        public static void Initialize(string dllPath, string configPath, string logFilePath, out ulong vixErrorCode)
        {
            var req = new InitializeRequest() { dllPath = dllPath, configPath = configPath, logFilePath = logFilePath, };
            // The caller holds the request's monitor from before queueing until it waits. The
            // worker's SetRequestReady therefore blocks until the caller is inside Monitor.Wait,
            // and the pulse cannot be lost.
            lock (req)
            {
                //add request in queue
                lock (locks[0])
                {
                    vddkSerializeQueue.Enqueue(req);
                    Monitor.Pulse(locks[0]);    //queue has new request, if serialize method is waiting, wake it up now
                }
                //wait for serializeThread to process the request
                if (!req.WaitForRequestReady())
                {
                    throw new TimeoutException("ALTERR_VddkManaged_001");
                }
            }

            // Checked after the request's lock is released, and the stored exception is rethrown
            // on this thread.
            if (req.ex != null)
            {
                throw req.ex;
            }

            vixErrorCode = req.vixErrorCode;
            if (req.error != Errors.NONE)
            {
                throw new VddkException(req.error.ToString());
            }
        }

        /// <summary>
        /// Rejects null for the five required strings, queues a ConnectRequest, and returns the
        /// connection ID chosen by the native side. SSLThumbprint and port pass through as given.
        /// </summary>
        public static byte Connect(String serveraddress, String username, String password, String snapshotMoref, String vmMoref, bool isVCenter, out ulong vixErrorCode, bool read_only = true, String SSLThumbprint = null, string[] transportModes = null, uint port = 0)
        {
            if (serveraddress == null)
            {
                throw new ArgumentNullException("serveraddress");
            }
            if (username == null)
            {
                throw new ArgumentNullException("username");
            }
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            if (snapshotMoref == null)
            {
                throw new ArgumentNullException("snapshotMoref");
            }
            if (vmMoref == null)
            {
                throw new ArgumentNullException("vmMoref");
            }

            string transportMode = null;
            // Joins the modes with ':', e.g. {"hotadd","nbdssl"} becomes "hotadd:nbdssl". A null
            // or empty array leaves transportMode null.
            if (transportModes != null && transportModes.Length > 0)
            {
                // A one-element array gives just that mode, with no separator.
                transportMode = transportModes[0];  // At least one mode to be used 
                for (int i = 1; i < transportModes.Length; i++)
                {
                    transportMode += ":" + transportModes[i];
                }
            }

            var req = new ConnectRequest()
            {
                serveraddress = serveraddress,
                SSLThumbprint = SSLThumbprint,
                isVCenter = isVCenter,
                password = password,
                port = port,
                read_only = read_only,
                snapshotMoref = snapshotMoref,
                transportMode = transportMode,
                username = username,
                vmMoref = vmMoref,
            };

            // Same handshake as Initialize: the request's monitor is held across enqueueing so the
            // completion pulse cannot arrive before the wait.
            lock (req)
            {
                //add request in queue
                lock (locks[0])
                {
                    vddkSerializeQueue.Enqueue(req);
                    Monitor.Pulse(locks[0]);    //queue has new request, if serialize method is waiting, wake it up now
                }
                //wait for serializeThread to process the request
                if (!req.WaitForRequestReady())
                {
                    throw new TimeoutException("ALTERR_VddkManaged_002");
                }
            }

            if (req.ex != null)
            {
                throw req.ex;
            }

            // Assigned before the error check, so a caller that catches the VddkException still
            // sees the VIX code.
            vixErrorCode = req.vixErrorCode;
            if (req.error != Errors.NONE)
            {
                throw new VddkException(req.error.ToString());
            }

            // Reached only on a NONE result. The ID is then a slot from 1 to MaximumConnections
            // that the other methods accept.
            return req.connectionID;
        }

        /// <summary>
        /// Opens a disk on an existing connection through the serialization thread, raising
        /// failures like Initialize does.
        /// </summary>
        public static void Open(byte connectionID, string vmdkPath, out ulong vixErrorCode, bool read_only = true)
        {
            // ID 0 is rejected because slot 0 is never a connection and locks[0] is the queue
            // lock. IDs above the limit would index past the locks array.
            if (connectionID == 0 || connectionID > MaximumConnections)
            {
                throw new ArgumentOutOfRangeException("connectionID");
            }
            if (vmdkPath == null)
            {
                throw new ArgumentNullException("vmdkPath");
            }

            var req = new OpenRequest() { connectionID = connectionID, vmdkPath = vmdkPath, read_only = read_only };
            lock (req)
            {
                //add request in queue
                lock (locks[0])
                {
                    vddkSerializeQueue.Enqueue(req);
                    Monitor.Pulse(locks[0]);    //queue has new request, if serialize method is waiting, wake it up now
                }
                //wait for serializeThread to process the request
                if (!req.WaitForRequestReady())
                {
                    throw new TimeoutException("ALTERR_VddkManaged_003");
                }
            }

            if (req.ex != null)
            {
                throw req.ex;
            }

            vixErrorCode = req.vixErrorCode;
            if (req.error != Errors.NONE)
            {
                throw new VddkException(req.error.ToString());
            }
        }

        /// <summary>
        /// Closes the disk on a connection through the serialization thread. It does not take
        /// locks[connectionID], so it is not ordered against a Read or Write running on that
        /// connection.
        /// </summary>
        public static void Close(byte connectionID, out ulong vixErrorCode)
        {
            if (connectionID == 0 || connectionID > MaximumConnections)
            {
                throw new ArgumentOutOfRangeException("connectionID");
            }

            var req = new CloseRequest() { connectionID = connectionID };

            lock (req)
            {
                //add request in queue
                lock (locks[0])
                {
                    vddkSerializeQueue.Enqueue(req);
                    Monitor.Pulse(locks[0]);    //queue has new request, if serialize method is waiting, wake it up now
                }
                //wait for serializeThread to process the request
                if (!req.WaitForRequestReady())
                {
                    throw new TimeoutException("ALTERR_VddkManaged_004");
                }
            }

            if (req.ex != null)
            {
                throw req.ex;
            }

            vixErrorCode = req.vixErrorCode;
            if (req.error != Errors.NONE)
            {
                throw new VddkException(req.error.ToString());
            }
        }

        /// <summary>
        /// Reads numSectors sectors starting at startsector into buffer on the caller's thread,
        /// without the queue. The array must hold at least numSectors × 512 bytes, e.g. 128 sectors
        /// need 65,536, and a larger array is accepted.
        /// </summary>
        public static unsafe void Read(byte connectionID, ulong startsector, ulong numSectors, byte[] buffer, out ulong vixErrorCode)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (connectionID == 0 || connectionID > MaximumConnections)
            {
                throw new ArgumentOutOfRangeException("connectionID");
            }
            if (numSectors * VIXDISKLIB_SECTOR_SIZE > (ulong)buffer.Length)
            {
                throw new Exception("Cannot read more data than the buffer can hold");
            }

            // The lock and the pin both end with their blocks, including when the VddkException
            // below is thrown.
            lock (locks[connectionID])  //call read concurrently as long as they're not using the same VDDKConnection instance (i.e. connectionID)
            {
                // Pins the array so the garbage collector cannot move it while native code writes
                // through the pointer.
                fixed (byte* data = buffer)
                {
                    // The native call sets vixErrorCode itself, so it is set even when the
                    // exception below is thrown.
                    var error = read(connectionID, startsector, numSectors, data, out vixErrorCode);
                    if (error != Errors.NONE)
                    {
                        throw new VddkException(error.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of Read. It sends numSectors × 512 bytes from buffer, starting at startSector,
        /// under the same per-connection lock.
        /// </summary>
        public static unsafe void Write(byte connectionID, ulong startSector, ulong numSectors, byte[] buffer, out ulong vixErrorCode)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (connectionID == 0 || connectionID > MaximumConnections)
            {
                throw new ArgumentOutOfRangeException("connectionID");
            }
            if (numSectors * VIXDISKLIB_SECTOR_SIZE > (ulong)buffer.Length)
            {
                throw new Exception("Cannot read more data than the buffer can hold");
            }

            lock (locks[connectionID])  //call write concurrently as long as they're not using the same VDDKConnection instance (i.e. connectionID)
            {
                fixed (byte* data = buffer)
                {
                    // Reads from the pinned array. The size check above guarantees the array holds
                    // numSectors × 512 bytes.
                    var error = write(connectionID, startSector, numSectors, data, out vixErrorCode);
                    if (error != Errors.NONE)
                    {
                        throw new VddkException(error.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Queued like Connect, so it runs in order after any connect, open or close that was
        /// queued earlier.
        /// </summary>
        public static void Disconnect(byte connectionID, out ulong vixErrorCode)
        {
            if (connectionID == 0 || connectionID > MaximumConnections)
            {
                throw new ArgumentOutOfRangeException("connectionID");
            }

            var req = new DisconnectRequest() { connectionID = connectionID };

            lock (req)
            {
                //add request in queue
                lock (locks[0])
                {
                    vddkSerializeQueue.Enqueue(req);
                    Monitor.Pulse(locks[0]);    //queue has new request, if serialize method is waiting, wake it up now
                }
                //wait for serializeThread to process the request
                if (!req.WaitForRequestReady())
                {
                    throw new TimeoutException("ALTERR_VddkManaged_005");
                }
            }

            if (req.ex != null)
            {
                throw req.ex;
            }

            vixErrorCode = req.vixErrorCode;
            if (req.error != Errors.NONE)
            {
                throw new VddkException(req.error.ToString());
            }
        }

        /// <summary>
        /// Transport modes the loaded VDDK offers, in its order of preference (it lists them
        /// separated by colons, e.g. "file:san:hotadd:nbdssl:nbd").
        /// </summary>
        public static unsafe string[] AvailableTransportModes
        {
            // Calls list_transport_modes directly, with no lock and no queue. It splits the text
            // on ':' and drops empty pieces, so "nbdssl:nbd" gives two entries and empty text
            // gives an empty array.
            get
            {
                var buffer = new byte[TextBufferSize];
                fixed (byte* data = buffer)
                {
                    var error = list_transport_modes(data, (uint)buffer.Length);
                    if (error != Errors.NONE)
                    {
                        throw new VddkException(error.ToString());
                    }
                }
                return TextFromBuffer(buffer).Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Transport mode that the given connection uses, e.g. "nbdssl".
        /// </summary>
        public static unsafe string CurrentTransportMode(byte connectionID)
        {
            if (connectionID == 0 || connectionID > MaximumConnections)
            {
                throw new ArgumentOutOfRangeException("connectionID");
            }

            var buffer = new byte[TextBufferSize];
            lock (locks[connectionID])
            {
                fixed (byte* data = buffer)
                {
                    var error = current_transport_method(connectionID, data, (uint)buffer.Length);
                    if (error != Errors.NONE)
                    {
                        throw new VddkException(error.ToString());
                    }
                }
            }
            return TextFromBuffer(buffer);
        }

        /// <summary>
        /// VDDK's own text for a VIX error code; an empty string when it has none.
        /// </summary>
        public static unsafe string TranslateVixErrorCode(ulong vixErrorCode)
        {
            var buffer = new byte[TextBufferSize];
            fixed (byte* data = buffer)
            {
                if (get_error_text(vixErrorCode, data, (uint)buffer.Length) != Errors.NONE)
                {
                    return string.Empty;
                }
            }
            return TextFromBuffer(buffer);
        }

        /// <summary>
        /// Shared by the three text queries, and also passed to native code as the len argument.
        /// </summary>
        private const int TextBufferSize = 1024;

        // The native side writes a NUL-terminated ANSI string into the buffer.
        private static string TextFromBuffer(byte[] buffer)
        {
            // Decodes up to the first zero byte, or the whole buffer if there is none; e.g. bytes
            // 'n','b','d',0 give "nbd". ASCII decoding turns any byte above 127 into '?'.
            int length = Array.IndexOf(buffer, (byte)0);
            return Encoding.ASCII.GetString(buffer, 0, length < 0 ? buffer.Length : length);
        }

        /// <summary>
        /// Queues exit_vddk on the serialization thread like the other lifecycle calls. With no
        /// result code, only a timeout or an exception from the call is reported. The worker
        /// thread, queue and locks remain afterwards.
        /// </summary>
        public static void Deinitialize()
        {
            var req = new DeinitializeRequest();
            lock (req)
            {
                //add request in queue
                lock (locks[0])
                {
                    vddkSerializeQueue.Enqueue(req);
                    Monitor.Pulse(locks[0]);    //queue has new request, if serialize method is waiting, wake it up now
                }
                //wait for serializeThread to process the request
                if (!req.WaitForRequestReady())
                {
                    throw new TimeoutException("ALTERR_VddkManaged_006");
                }
            }

            if (req.ex != null)
            {
                throw req.ex;
            }
        }

        /// <summary>
        /// Writes a key=value text file whose path can be given to Initialize as configPath,
        /// replacing any existing file. Booleans become '1' or '0' and integers are written as
        /// given, e.g. readTimeout 60000 gives vixDiskLib.nfc.ReadTimeoutsMs=60000.
        /// </summary>
        public static void WriteConfig(string configPath, // Absolute path where the config file be written
                                       string tmpDirectory,	// Directory for temporary files
                                       bool enableCache = false, //  Determines whether an on-disk metadata cache is enabled or not
                                       bool verifyCertificates = true, // Determines whether to verify the certificate when communicating with the Host Agent over SSL
                                       int acceptTimeout = 180000, // Describes the accept timeout in milliseconds. Applies to NBDSSL and SAN modes
                                       int requestTimeout = 180000, // Describes the request timeout in milliseconds. Applies to all modes
                                       int readTimeout = 60000, //  Describes the read timeout (that is quite fast in most deployments) in milliseconds. Applies to all modes
                                       int writeTimeout = 600000,// Describes the write timeout (that can be longer than a read timeout) in milliseconds. Applies to all modes
                                       int nfcFssrvrTimeout = 0, // Manipulates the read timeout in milliseconds for HotAdd/VixDiskLibSan mode
                                       int nfcFssrvrwriteTimeout = 0 // Manipulates the write timeout in milliseconds for HotAdd/VixDiskLibSan mode
                                       )
        {
            // The using block flushes and closes the file even if a WriteLine throws. The file is
            // created before tmpDirectory.Trim runs, so a null tmpDirectory leaves an empty file
            // and throws NullReferenceException.
            using (var file = new System.IO.StreamWriter(configPath))
            {
                // The directory is trimmed and wrapped in double quotes, e.g. " C:\tmp " is
                // written as tmpDirectory="C:\tmp".
                file.WriteLine("tmpDirectory=\"{0}\"", tmpDirectory.Trim());
                // This log level and the nfc one at the end are fixed values that no parameter
                // changes.
                file.WriteLine("vixDiskLib.transport.LogLevel=1");
                file.WriteLine("vixDiskLib.disklib.EnableCache={0}", enableCache ? '1' : '0');
                file.WriteLine("vixDiskLib.linuxSSL.verifyCertificates={0}", verifyCertificates ? '1' : '0');
                file.WriteLine("vixDiskLib.nfc.AcceptTimeoutMs={0}", acceptTimeout);
                file.WriteLine("vixDiskLib.nfc.RequestTimeoutMs={0}", requestTimeout);
                file.WriteLine("vixDiskLib.nfc.ReadTimeoutsMs={0}", readTimeout);
                file.WriteLine("vixDiskLib.nfc.WriteTimeoutsMs={0}", writeTimeout);
                file.WriteLine("vixDiskLib.nfcFssrvr.TimeoutMs={0}", nfcFssrvrTimeout);
                file.WriteLine("vixDiskLib.nfcFssrvrWrite.TimeoutMs={0}", nfcFssrvrwriteTimeout);
                file.WriteLine("vixDiskLib.nfc.LogLevel=0");
            }
        }

        #endregion
    }
}
