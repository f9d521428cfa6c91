/*
 * Runs an abstract TCP client for a dedup service. Start connects to a remembered address, or else
 * to each '|'-separated address in turn. It then starts a reader thread and a writer thread, sends
 * a handshake through the shared queue, waits for the reply and only then starts a ping thread.
 * Callers and handlers never touch the socket: requests go into TransmissionsQueue, the writer
 * sends them in batches, and the reader dispatches replies to handlers that store a result and set
 * the AutoResetEvent the caller is blocked on. Disconnect closes the socket and sets every wait
 * event so that blocked callers wake. Subclasses handle all other message types and wake their own
 * waiters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Collections;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.Threading;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Service;
using Lannoto.Providers.Deduplication.Service.PendingTransmission;

namespace Lannoto.Providers.Deduplication.Providers
{
    /// <summary>
    /// Subclasses supply HandleReceivedTransmission for replies this class does not dispatch, and
    /// SafeSetWaitingTransmissions so Disconnect can wake their waiters; request/reply pairs use
    /// SendMessage, SetPendingGuid and the PendingTransmissions dictionary.
    /// </summary>
    public abstract class DedupServiceClientBasic : IDedupServiceBasic
    {
        /// <summary>
        /// Never null after construction, because a null argument is replaced by
        /// BlankLogProvider.Instance.
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// One or more hosts separated by '|', tried in order when the remembered address fails;
        /// the constructor rejects null or empty.
        /// </summary>
        private readonly string addresses;

        /// <summary>
        /// The same port is used for every host tried.
        /// </summary>
        private readonly int port;

        /// <summary>
        /// Sent in the handshake payload, together with jobId, authenticationToken and RealmID.
        /// </summary>
        private readonly string dedupServiceId;

        private readonly string jobId;

        private readonly string authenticationToken;

        /// <summary>
        /// Locked while Disconnect iterates it and while the ping worker inspects the queue;
        /// Disconnect sets each entry's AutoResetEvent.
        /// </summary>
        protected readonly Dictionary<string, PendingLookup> PendingLookups;

        /// <summary>
        /// Keyed by the pending GUID string from SetPendingGuid; every access in this class takes a
        /// lock on the dictionary itself.
        /// </summary>
        protected readonly Dictionary<string, PendingTransmission> PendingTransmissions;

        /// <summary>
        /// Set by HandlePongReceived and by Disconnect; Ping waits on it.
        /// </summary>
        private readonly AutoResetEvent pingPongTransmissionAutoResetEvent;

        /// <summary>
        /// Set by HandleSaveDataReceived or Disconnect; SaveData waits on it after enqueuing its
        /// request.
        /// </summary>
        private readonly AutoResetEvent saveDataResetEvent;

        /// <summary>
        /// SaveData presets an error code here, the reply overwrites it, and null or empty
        /// afterwards means success.
        /// </summary>
        private string saveDataErrorMessage;

        // In the client when saving we need to ensure that only 1 save operation can happen at any time.
        protected int CurrentSavesInProgress = 0;

        /// <summary>
        /// Works like saveDataErrorMessage, but for ClearRealmDataAndKillList and its
        /// ClearRealmDataResponse.
        /// </summary>
        private string rebuildRealmErrorMessage;

        /// <summary>
        /// Ensures only one operation rebuilds the realm at once.
        /// </summary>
        private int currentRebuildRealmsInProgress = 0;

        /// <summary>
        /// Monitor object for the ping worker's timed Wait; Stop pulses it to end that thread.
        /// </summary>
        private readonly object pingLock = new object();

        /// <summary>
        /// Guards creating tcpClient, taking its stream, and closing and nulling it in Disconnect,
        /// which can run on any thread.
        /// </summary>
        private readonly object streamLock = new object();

        /// <summary>
        /// Null after Disconnect; Start replaces it with a new connection.
        /// </summary>
        private TcpClient tcpClient;

        /// <summary>
        /// Recreated on each Start; callers are producers, the writer thread is the sole consumer,
        /// and closing it ends the writer loop.
        /// </summary>
        protected BlockingQueueV2<MessageTransmission> TransmissionsQueue;

        private Thread readThread;

        private Thread writeThread;

        private Thread pingThread;

        /// <summary>
        /// Makes Disconnect run its body once per connection; Start clears it, and the reader
        /// treats an IO exception as a normal close while it is set.
        /// </summary>
        private bool disconnecting;

        /// <summary>
        /// Makes Stop run its body once; while set, the reader treats IO exceptions as a normal
        /// close.
        /// </summary>
        private bool stopping;

        /// <summary>
        /// Supplies the handshake, ping, save and interval timeouts used below.
        /// </summary>
        protected IConfigurationProvider configurationProvider;

        /// <summary>
        /// Replaced by each Start; the reader fills in Success and InsufficientMemory, then sets
        /// its AutoResetEvent.
        /// </summary>
        public PendingHandshake PendingHandshake { get; set; }

        /// <summary>
        /// Counts every ping attempt, including ones that time out; every tenth is logged.
        /// </summary>
        private int NumberOfPings { get; set; }

        /// <summary>
        /// Set by HandleRealmDataAndKillList; the constructor does not create it, so it must be
        /// assigned before ClearRealmDataAndKillList waits on it.
        /// </summary>
        public AutoResetEvent RebuildRealmResetEvent { get; set; }

        /// <summary>
        /// Only stores settings and creates the wait events and dictionaries; no connection is made
        /// until Start. A null or empty dedupServiceId or addresses throws ArgumentNullException,
        /// while jobId and authenticationToken are not checked.
        /// </summary>
        protected DedupServiceClientBasic(string dedupServiceId, 
                                          string addresses, 
                                          int port, 
                                          string jobId, 
                                          string authenticationToken, 
                                          Guid realmId, 
                                          IConfigurationProvider cfg,
                                          ILogProvider logProvider = null)
        {
            // RealmID is assigned before validation, so it is set even when the constructor then
            // throws.
            RealmID = realmId;

            if (string.IsNullOrEmpty(dedupServiceId))
            {
                throw new ArgumentNullException(nameof(dedupServiceId));
            }

            if (string.IsNullOrEmpty(addresses))
            {
                throw new ArgumentNullException(nameof(addresses));
            }

            this.jobId = jobId;
            this.authenticationToken = authenticationToken;
            this.dedupServiceId = dedupServiceId;
            this.addresses = addresses;
            this.port = port;
            configurationProvider = cfg;
            this.logProvider = logProvider ?? BlankLogProvider.Instance;
            PendingLookups = new Dictionary<string, PendingLookup>();
            this.pingPongTransmissionAutoResetEvent = new AutoResetEvent(false);
            this.saveDataResetEvent = new AutoResetEvent(false);
            PendingTransmissions = new Dictionary<string, PendingTransmission>();
        }

        /// <summary>
        /// Start refuses any session realm that differs from this value.
        /// </summary>
        public Guid RealmID { get; private set; }

        public string DedupServiceId
        {
            get
            {
                return dedupServiceId;
            }
        }

        /// <summary>
        /// Start the dedup service.
        /// </summary>
        /// <param name="sessionRealmId">
        /// The realm id in this session.
        /// </param>
        public void Start(Guid sessionRealmId)
        {
            var method = MethodBase.GetCurrentMethod();
            try
            {
                Log(method, $"Start: {sessionRealmId}");

                // The session realm must match the realm of this client
                if (sessionRealmId != RealmID)
                {
                    // Thrown inside the outer try, so the catch below sets UnrecoverableError and
                    // disconnects. On a first Start PendingHandshake is still null, so this
                    // exception is rethrown unwrapped.
                    throw new InvalidOperationException("Realm not known to service: " + sessionRealmId);
                }

                // The reader thread sets StartedAndFunctional as soon as it begins, so a repeated
                // Start while connected only logs.
                if (ServiceState != DedupServiceState.StartedAndFunctional)
                {
                    // A fresh handshake record and queue per connection keep a previous
                    // connection's result and messages from leaking into this one.
                    PendingHandshake = new PendingHandshake { AutoResetEvent = new AutoResetEvent(false) };
                    TransmissionsQueue = new BlockingQueueV2<MessageTransmission>(16);
                    // Cleared so that Disconnect can run again for this new connection.
                    disconnecting = false;

                    // Try and connect using the saved IP.
                    // This is the IP that has succeeded for us previously.

                    bool connected = false;

                    try
                    {
                        // The remembered address is tried first; it is written only after a
                        // fallback connection succeeds.
                        if (!string.IsNullOrEmpty(DedupServiceConnectionDetails.Address))
                        {
                            lock (streamLock)
                            {
                                Log(method, "Connecting using saved IP: " + DedupServiceConnectionDetails.Address);
                                // The TcpClient constructor connects at once and throws on
                                // failure; NoDelay turns off Nagle batching so short messages are
                                // sent without delay.
                                tcpClient = new TcpClient(DedupServiceConnectionDetails.Address, port) { NoDelay = true };
                                connected = true;
                                Log(method, "Connection established using saved IP");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log(method, "Could not connect using saved IP " + DedupServiceConnectionDetails.Address, e);
                    }

                    if (connected == false)
                    {
                        // This is the fallback where we try all the IPs we know about in turn.
                        Log(method, "Possible IP Addresses to connect to: " + this.addresses);

                        // With "a|b", a is tried first; if it throws, b is tried; the first
                        // success ends the loop and is remembered.
                        var addressesArray = this.addresses.Split('|');
                        foreach (string address in addressesArray)
                        {
                            try
                            {
                                lock (streamLock)
                                {
                                    Log(method, "Connecting using IP: " + address);
                                    tcpClient = new TcpClient(address, port) { NoDelay = true };
                                    Log(method, "Connection established");
                                    connected = true;
                                    // Remembered so that the next Start tries this host first.
                                    DedupServiceConnectionDetails.Address = address;
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                Log(method, "Could not connect to " + address, e);
                            }
                        }

                        if (connected == false)
                        {
                            Log(method, "Could not establish a connection to dedup service");
                            // Thrown inside the outer try, so the catch still sets
                            // UnrecoverableError and disconnects.
                            throw new Exception("ALTERR_DEDUPSERVICECLIENT_027");
                        }
                    }
                    // The reader must be running before the handshake is sent so that the reply is
                    // received; starting it also sets StartedAndFunctional.
                    readThread = Lannoto.Common.Utils.Threads.Create(StartListeningForIncomingData, "TcpClientSocketReader");
                    readThread.Start();
                    // The writer is the only thread that writes to the socket; every outgoing
                    // message, including the handshake, goes through the queue.
                    writeThread = Lannoto.Common.Utils.Threads.Create(SocketWriter, "TcpClientSocketWriter");
                    writeThread.Start();
                    var transmission = new MessageTransmission
                    {
                        MessageType = MessageType.Handshake,
                        MessagePayload = new HandshakeTransmission
                        {
                            DedupServiceId = dedupServiceId,
                            JobId = jobId,
                            AuthenticationToken = authenticationToken,
                            RealmId = RealmID
                        }
                    };
                    TransmissionsQueue.Enqueue(transmission, Lannoto.Contracts.Data.DataTransfer.Constants.DedupServerEnqueueTimeout);
                    // Returns true when the reply arrives or when Disconnect sets the event after
                    // a reader or writer failure, and false on timeout.
                    var connectionResult = PendingHandshake.AutoResetEvent.WaitOne(configurationProvider.DedupClientHandshakeSignalTimeout);
                    // Success is checked first, then InsufficientMemory, then the timeout result;
                    // the first failing check decides the error code.
                    if (!PendingHandshake.Success)
                    {
                        Log(method, "Handshake failed");
                        throw new Exception("ALTERR_DEDUPSERVICECLIENT_001");
                    }

                    // The catch below rethrows this exception unwrapped because InsufficientMemory
                    // is true, so callers receive this specific code.
                    if (PendingHandshake.InsufficientMemory)
                    {
                        Log(method, "Insufficient memory on server");
                        throw new Exception("ALTERR_DEDUPSERVICECLIENT_028");
                    }

                    if (connectionResult == false)
                    {
                        Log(method, "Failed to Start service");
                        throw new Exception("ALTERR_DEDUPSERVICECLIENT_002");
                    }

                    Log(method, "Handshake OK");
                    // Pings begin only after a successful handshake.
                    pingThread = Lannoto.Common.Utils.Threads.Create(PingThreadWorker, "TcpClientPingThread");
                    pingThread.Start();
                }
                else
                {
                    Log(method, $"Socket is already opened with state: {ServiceState}");
                }
            }
            catch (Exception e)
            {
                Log(method, "Exception while opening socket", e);
                // UnrecoverableError is set before Disconnect; SetRecoverableState never overrides
                // it, so a failing reader or writer cannot downgrade it.
                ServiceState = DedupServiceState.UnrecoverableError;
                // Closing the socket makes the reader's blocking Receive fail, and setting the
                // events releases any waiters.
                Disconnect();

                // Every failure is wrapped in one code unless there is no handshake record yet or
                // the server reported insufficient memory; in those cases the original exception
                // passes through.
                if (PendingHandshake != null && !PendingHandshake.InsufficientMemory)
                {
                    throw new Exception("ALTERR_DEDUPSERVICECLIENT_003", e);
                }

                throw;
            }
            finally
            {
                Log(method, $"Start: {sessionRealmId} Complete");
            }
        }

        /// <summary>
        /// Stop the dedup service.
        /// </summary>
        public void Stop()
        {
            var method = MethodBase.GetCurrentMethod();
            // A second Stop does nothing; errors inside are logged as warnings and never thrown.
            if (!this.stopping)
            {
                this.stopping = true;
                Log(method, "Stopping dedup service");
                try
                {
                    if (TransmissionsQueue != null && !TransmissionsQueue.Closed)
                    {
                        try
                        {
                            // A Disconnect message is queued only while the connection is
                            // functional; a failed enqueue is logged and shutdown continues.
                            if (ServiceState == DedupServiceState.StartedAndFunctional)
                            {
                                var transmission = new MessageTransmission
                                {
                                    MessageType = MessageType.Disconnect,
                                    MessagePayload = new DisconnectTransmission()
                                };
                                TransmissionsQueue.Enqueue(transmission, Lannoto.Contracts.Data.DataTransfer.Constants.DedupServerEnqueueTimeout);
                            }
                        }
                        catch (Exception e)
                        {
                            LogWarning(method, "Disconnect Enqueue failed", e);
                        }

                        try
                        {
                            // Closing the queue ends the writer loop, which stops when DequeueAll
                            // returns null.
                            TransmissionsQueue.Close();
                        }
                        catch (Exception e)
                        {
                            LogWarning(method, "Queue Close Failed", e);
                        }
                    }

                    try
                    {
                        // The writer is joined before the socket is closed so that the queued
                        // Disconnect message has a chance to be written first; the join is bounded
                        // by DedupServerJoinTimeout.
                        writeThread?.Join(Lannoto.Contracts.Data.DataTransfer.Constants.DedupServerJoinTimeout);
                    }
                    catch (Exception e)
                    {
                        LogWarning(method, "Write Thread Join Failed", e);
                    }

                    // Because stopping is already set, the reader's IO exception from the closed
                    // socket is logged as a normal close.
                    Disconnect();
                    // The state is set after Disconnect, and SetRecoverableState never overrides
                    // Stopped. A reader or writer failing during shutdown therefore cannot turn
                    // the state back into RecoverableError.
                    ServiceState = DedupServiceState.Stopped;

                    try
                    {
                        lock (pingLock)
                        {
                            // Ping runs inside the worker's lock on pingLock, so Stop can pulse
                            // only while the worker is not pinging; the pulse makes the worker's
                            // Wait return true and end its loop.
                            Monitor.Pulse(pingLock);
                        }

                        pingThread?.Join(Lannoto.Contracts.Data.DataTransfer.Constants.DedupServerJoinTimeout);
                    }
                    catch (Exception e)
                    {
                        LogWarning(method, "Ping Thread Join Failed", e);
                    }

                    Log(method, "Dedup service stopped");
                }
                catch (Exception e)
                {
                    LogWarning(method, "Exception while Stopping client", e);
                }
            }
        }

        /// <summary>
        /// Sends a SaveData request and blocks until the reply, a Disconnect or the
        /// DedupClientUnloadHashDb timeout. Only one save may run at a time, it runs only while the
        /// connection is functional, and every failure reaches the caller wrapped in one outer
        /// error code.
        /// </summary>
        public void SaveData()
        {
            var method = MethodBase.GetCurrentMethod();
            try
            {
                Log(method, "Save Data");

                // Increment and check a concurrent counter on entry to the method and decrement it on exit

                if (Interlocked.Increment(ref CurrentSavesInProgress) > 1)
                {
                    // If a second caller arrives while a save runs, its increment gives 2 and it
                    // throws. The finally block brings the counter back to 1, so the first save is
                    // unaffected.
                    throw new InvalidOperationException($"ALTERR_DEDUPSERVICECLIENT_031|^|{ CurrentSavesInProgress}");
                }

                if (ServiceState == DedupServiceState.StartedAndFunctional)
                {
                    var transmission = new MessageTransmission
                    {
                        MessageType = MessageType.SaveData,
                        MessagePayload = new SaveDbTransmission()
                    };
                    // The enqueue is bounded at 1000 ms, so a full queue fails the save instead of
                    // blocking.
                    // The error code is set before waiting so that a wake-up caused by Disconnect
                    // rather than a reply still throws. A real SaveDataResponse overwrites it, and
                    // an empty message from the service means success.
                    saveDataErrorMessage = "ALTERR_DEDUPSERVICECLIENT_032";
                    TransmissionsQueue.Enqueue(transmission, 1000);

                    // A false result means neither a reply nor a Disconnect arrived within the
                    // timeout. A wake-up from Disconnect returns true with the preset code and is
                    // caught by the check below.
                    if (!saveDataResetEvent.WaitOne(configurationProvider.DedupClientUnloadHashDb))
                    {
                        Log(method, "Failed to Save Data");
                        throw new Exception("ALTERR_DEDUPSERVICECLIENT_033");
                    }

                    if (!string.IsNullOrEmpty(saveDataErrorMessage))
                    {
                        throw new Exception(saveDataErrorMessage);
                    }
                }
                else
                {
                    Log(method, $"Save not processed as Service State is {ServiceState}");
                    throw new Exception("ALTERR_DEDUPSERVICECLIENT_040");
                }
            }
            catch (Exception e)
            {
                Log(method, "Failed to Save Hash DB", e);
                // Every error from this method, including the in-progress, timeout and state
                // errors, is wrapped once more here.
                throw new Exception("ALTERR_DEDUPSERVICECLIENT_034", e);
            }
            finally
            {
                // Decrement the concurrent counter - see earlier comment
                Interlocked.Decrement(ref CurrentSavesInProgress);
                Log(method, "Save Data finished");
            }
        }

        /// <summary>
        /// Runs on the reader thread. The message is stored before Set so that the woken SaveData
        /// reads this reply's result.
        /// </summary>
        private void HandleSaveDataReceived(SaveDbResponse messagePayload)
        {
            this.saveDataErrorMessage = messagePayload.ErrorMessage;

            this.saveDataResetEvent.Set();
        }

        /// <summary>
        /// Written by the reader on start, by Start's failure path, by Stop and by
        /// SetRecoverableState from reader or writer failures.
        /// </summary>
        public DedupServiceState ServiceState { get; private set; }

        /// <summary>
        /// Writer thread body: it waits for queued messages, serializes each batch into a reused
        /// memory buffer and sends the whole batch in one write and flush.
        /// </summary>
        private void SocketWriter()
        {
            var method = MethodBase.GetCurrentMethod();
            try
            {
                using (var buffer = new MemoryStream())
                {
                    using (var bufferWriter = new BinaryWriter(buffer))
                    {
                        NetworkStream stream;

                        lock (streamLock)
                        {
                            // Taken under streamLock because Disconnect can close and null
                            // tcpClient at the same time on another thread.
                            stream = this.tcpClient.GetStream();
                        }
                        using (var writer = new BinaryWriter(stream))
                        {
                            while (true)
                            {
                                // Rewinding and truncating empties the buffer before each batch,
                                // so earlier bytes are never sent again.
                                bufferWriter.Seek(0, SeekOrigin.Begin);
                                bufferWriter.BaseStream.SetLength(0);
                                // Blocks with no deadline until messages arrive; null means the
                                // queue was closed, which ends the thread.
                                var all = TransmissionsQueue.DequeueAll(Deadline.Infinite);
                                if (all == null)
                                {
                                    Log(method, "Socket Writer Thread Closed");
                                    break;
                                }

                                foreach (var transmission in all)
                                {
                                    // Each transmission serializes itself into the buffer, so a
                                    // batch of several messages goes to the socket as one
                                    // contiguous write.
                                    transmission.Send(bufferWriter);
                                }

                                // GetBuffer returns the underlying array, which can be longer than
                                // the data, so only buffer.Length bytes are written.
                                var bytes = buffer.GetBuffer();
                                writer.Write(bytes, 0, (int)buffer.Length);
                                writer.Flush();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A write failure marks the connection recoverable, unless it is already
                // unrecoverable or stopped, and disconnects, which wakes every waiter.
                Log(method, "Error in Socket Writer", e);
                SetRecoverableState();
                Disconnect();
            }
        }

        /// <summary>
        /// Reader thread body: it marks the service functional, then reads and dispatches messages
        /// until the stream fails.
        /// </summary>
        private void StartListeningForIncomingData()
        {
            var method = MethodBase.GetCurrentMethod();

            try
            {
                // Setting StartedAndFunctional here, before any handshake reply, is what lets
                // Start's later state checks and SaveData treat the connection as live.
                if (ServiceState != DedupServiceState.StartedAndFunctional)
                {
                    ServiceState = DedupServiceState.StartedAndFunctional;

                    NetworkStream stream;

                    lock (streamLock)
                    {
                        stream = this.tcpClient.GetStream();
                    }

                    using (var reader = new BinaryReader(stream))
                    {
                        while (true)
                        {
                            var messageTransmission = new MessageTransmission();

                            // Blocks until a full message is read; closing the socket ends the
                            // read with an IO exception.
                            messageTransmission.Receive(reader);

                            // Handshake, pong, save and clear-realm replies are handled here;
                            // every other type goes to the subclass.
                            switch (messageTransmission.MessageType)
                            {
                                case MessageType.HandshakeReceive:

                                    HandleHandshakeReceived((HandshakeReceiveTransmission)messageTransmission.MessagePayload);

                                    break;

                                case MessageType.Pong:

                                    HandlePongReceived((PongTransmission)messageTransmission.MessagePayload);

                                    break;

                                case MessageType.SaveDataResponse:

                                    HandleSaveDataReceived((SaveDbResponse)messageTransmission.MessagePayload);

                                    break;

                                case MessageType.ClearRealmDataResponse:

                                    HandleRealmDataAndKillList((ClearRealmDataResponse)messageTransmission.MessagePayload);

                                    break;
                                default:
                                    HandleReceivedTransmission(messageTransmission);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e.InnerException is IOException)
            {
                // An IO failure during Disconnect or Stop is expected and only logged; otherwise
                // the state drops to RecoverableError and the connection is torn down.
                if (disconnecting || stopping)
                {
                    Log(method, "Socket Reader Thread closed");
                }
                else
                {
                    Log(method, "Socket Reader Thread IO Exception", e);
                    SetRecoverableState();
                    Disconnect();
                }
            }
            catch (Exception e)
            {
                // Other failures, such as a payload that does not match its message type in the
                // casts above, also end the reader and disconnect.
                Log(method, "Error while listening for data", e);
                SetRecoverableState();
                Disconnect();
            }
        }

        /// <summary>
        /// Both result fields are written before Set so that Start reads this reply's values after
        /// waking.
        /// </summary>
        private void HandleHandshakeReceived(HandshakeReceiveTransmission messagePayload)
        {
            PendingHandshake.Success = messagePayload.Success;

            PendingHandshake.InsufficientMemory = messagePayload.InsufficientMemory;

            PendingHandshake.AutoResetEvent.Set();
        }

        private void Ping()
        {
            var method = MethodBase.GetCurrentMethod();
            try
            {
                if (ServiceState != DedupServiceState.StartedAndFunctional)
                {
                    LogWarning(method, $"Skipping ping as service state is:  {ServiceState}");
                }

                var transmission = new MessageTransmission
                {
                    MessageType = MessageType.Ping,
                    MessagePayload = new PingTransmission()
                };
                // One Deadline bounds both the enqueue and the wait for the pong, so their
                // combined time stays within DedupClientPingTimeout.
                var timeout = new Deadline(configurationProvider.DedupClientPingTimeout);
                TransmissionsQueue.Enqueue(transmission, timeout);
                if (!pingPongTransmissionAutoResetEvent.WaitOne(timeout))
                {
                    LogWarning(method, "Timeout: Ping failed to receive reply");
                }

                // Counted whether or not a pong arrived; attempts 10, 20, 30 and so on are logged.
                NumberOfPings++;
                if (NumberOfPings % 10 == 0)
                {
                    Log(method, $"Processed {NumberOfPings} Pings");
                }
            }
            catch (Exception e)
            {
                // Ping failures are only warned about; the worker thread keeps running.
                LogWarning(method, "Failed to process ping", e);
            }
        }

        private void HandlePongReceived(PongTransmission pingResponse)
        {
            pingPongTransmissionAutoResetEvent.Set();
        }

        /// <summary>
        /// Same request/reply pattern as SaveData, using rebuildRealmErrorMessage and
        /// RebuildRealmResetEvent. When the service is not functional it only logs and returns
        /// without error.
        /// </summary>
        public void ClearRealmDataAndKillList(int rdfId)
        {
            var method = MethodBase.GetCurrentMethod();
            try
            {
                Log(method, "Rebuild realm");

                // Increment and check a concurrent counter on entry to the method and decrement it on exit

                if (Interlocked.Increment(ref currentRebuildRealmsInProgress) > 1)
                {
                    // A concurrent second call throws; the finally block restores the counter for
                    // the call already running.
                    throw new InvalidOperationException($"ALTERR_DEDUPSERVICECLIENT_035|^|{ CurrentSavesInProgress}");
                }

                if (ServiceState == DedupServiceState.StartedAndFunctional)
                {
                    var transmission = new MessageTransmission
                    {
                        MessageType = MessageType.ClearRealmData,
                        MessagePayload = new ClearRealmDataTransmission()
                        {
                            RdfId = rdfId
                        }
                    };
                    // Preset so that a wake-up without a reply still reports an error; a real
                    // response overwrites it and an empty message means success.
                    rebuildRealmErrorMessage = "ALTERR_DEDUPSERVICECLIENT_036";
                    TransmissionsQueue.Enqueue(transmission, 1000);

                    // The wait ends when the event is set, as HandleRealmDataAndKillList does on a
                    // reply, or at the DedupClientUnloadHashDb timeout.
                    if (!RebuildRealmResetEvent.WaitOne(configurationProvider.DedupClientUnloadHashDb))
                    {
                        Log(method, "Failed to set realm to rebuild state");
                        throw new Exception("ALTERR_DEDUPSERVICECLIENT_037");
                    }

                    if (!string.IsNullOrEmpty(rebuildRealmErrorMessage))
                    {
                        throw new Exception(rebuildRealmErrorMessage);
                    }
                }
                else
                {
                    Log(method, $"Save not processed as Service State is {ServiceState}");
                }
            }
            catch (Exception e)
            {
                Log(method, "Failed to Save Hash DB while setting realm to rebuild state", e);
                throw new Exception("ALTERR_DEDUPSERVICECLIENT_038", e);
            }
            finally
            {
                // Decrement the concurrent counter - see earlier comment
                Interlocked.Decrement(ref currentRebuildRealmsInProgress);
                Log(method, "Setting realm to rebuild state finished");
            }
        }

        /// <summary>
        /// Runs on the reader thread; the message is stored before Set so that the waiter reads the
        /// current reply.
        /// </summary>
        private void HandleRealmDataAndKillList(ClearRealmDataResponse messagePayload)
        {
            this.rebuildRealmErrorMessage = messagePayload.ErrorMessage;

            this.RebuildRealmResetEvent.Set();
        }

        /// <summary>
        /// Runs its body once per connection. It closes the socket under streamLock, then sets
        /// every wait event so blocked callers return at once and fail on their preset or missing
        /// results instead of waiting out their timeouts.
        /// </summary>
        private void Disconnect()
        {
            var method = MethodBase.GetCurrentMethod();
            if (!disconnecting)
            {
                disconnecting = true;
                Log(method, "Disconnecting");

                try
                {
                    lock (streamLock)
                    {
                        // tcpClient is null when no connection was made or after an earlier close.
                        if (tcpClient != null)
                        {
                            // Closing ends the reader's blocking Receive and makes further writes
                            // fail.
                            tcpClient.Close();
                            tcpClient = null;
                            Log(method, "TCP Client disposed");
                        }
                    }
                }
                catch (Exception e)
                {
                    Log(method, "Socket disconnection failed", e);
                }

                try
                {
                    // Wakes a Start still waiting for the handshake reply.
                    SafeSet(PendingHandshake.AutoResetEvent, nameof(PendingHandshake));
                    SafeSet(pingPongTransmissionAutoResetEvent, nameof(pingPongTransmissionAutoResetEvent));
                    // Wakes SaveData, which then throws the error code it preset before waiting.
                    SafeSet(saveDataResetEvent, nameof(saveDataResetEvent));

                    lock (PendingLookups)
                    {
                        foreach (var pending in PendingLookups)
                        {
                            SafeSet(pending.Value.AutoResetEvent, nameof(PendingLookups));
                        }
                    }

                    lock (PendingTransmissions)
                    {
                        // Setting each pending event makes SendMessage's wait return before its
                        // deadline.
                        foreach (var pendingTransmission in PendingTransmissions)
                        {
                            SafeSet(pendingTransmission.Value.ResetEvent, "pendingTransmission");
                        }
                    }

                    // Subclass hook for waiters this class does not know about.
                    SafeSetWaitingTransmissions();
                }
                catch (Exception e)
                {
                    Log(method, "Could not set auto reset events", e);
                }

                Log(method, "Disconnected");
            }
        }

        /// <summary>
        /// A null event is ignored, and an exception from Set is logged instead of thrown, so one
        /// failing event cannot stop Disconnect from setting the rest.
        /// </summary>
        protected void SafeSet(AutoResetEvent evt, string eventName)
        {
            try
            {
                evt?.Set();
            }
            catch (Exception e)
            {
                Log(MethodBase.GetCurrentMethod(), $"Could not set auto reset for {eventName}", e);
            }
        }
        /// <summary>
        /// Called by the reader and writer on failure, always before Disconnect.
        /// </summary>
        private void SetRecoverableState()
        {
            try
            {
                // UnrecoverableError and Stopped are kept as they are. Only other states drop to
                // RecoverableError.
                if (ServiceState != DedupServiceState.UnrecoverableError && ServiceState != DedupServiceState.Stopped)
                {
                    ServiceState = DedupServiceState.RecoverableError;
                }
            }
            catch (Exception e)
            {
                Log(MethodBase.GetCurrentMethod(), "Could not set recoverable state", e);
            }
        }

        /// <summary>
        /// Waits DedupClientPingInterval on pingLock. A timeout (false) leads to a possible ping; a
        /// pulse from Stop (true) ends the thread.
        /// </summary>
        private void PingThreadWorker()
        {
            var method = MethodBase.GetCurrentMethod();
            while (true)
            {
                lock (pingLock)
                {
                    if (!Monitor.Wait(pingLock, configurationProvider.DedupClientPingInterval))
                    {
                        bool check;
                        lock (PendingLookups)
                        {
                            // A ping is sent only when the queue is open, has no error and holds
                            // no messages, so no ping goes out while writes are still queued.
                            check = !TransmissionsQueue.Closed && 
                                    TransmissionsQueue.Error == null && 
                                    TransmissionsQueue.CurrentCount == 0;
                        }

                        if (!check)
                        {
                            // Goes back to waiting another full interval without pinging.
                            continue;
                        }

                        Ping();
                    }
                    else
                    {
                        Log(method, "Stopping ping thread: Monitor was pulsed");
                        break;
                    }
                }
            }
            Log(method, "Ping thread worker complete");
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the checksum is already registered.
        /// </summary>
        protected void AddPendingTransmission(string checksum, PendingTransmission transmission)
        {
            lock (PendingTransmissions)
            {
                PendingTransmissions.Add(checksum, transmission);
            }
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException for an unknown checksum.
        /// </summary>
        protected PendingTransmission GetPendingTransmission(string checksum)
        {
            lock (PendingTransmissions)
            {
                return PendingTransmissions[checksum];
            }
        }

        /// <summary>
        /// Besides removing the entry, it resets the caller's key to the empty-GUID string, which
        /// SetPendingGuid treats as a free slot.
        /// </summary>
        protected void RemovePendingTransmission(ref string checksum)
        {
            lock (PendingTransmissions)
            {
                PendingTransmissions.Remove(checksum);
                checksum = Guid.Empty.ToString();
            }
        }

        protected abstract void HandleReceivedTransmission(MessageTransmission transmission);

        protected abstract void SafeSetWaitingTransmissions();

        /// <summary>
        /// T must have a public parameterless constructor for Activator. The pending entry is
        /// removed and pendingGuid reset whether the wait succeeds or times out. A timeout throws,
        /// and so does a non-empty ErrorMessage on the reply.
        /// </summary>
        protected T SendMessage<T>(MessageTransmission transmission, ref string pendingGuid, Deadline deadline) where T : PendingTransmission
        {
            T pendingTransmission = Activator.CreateInstance<T>();
            // Registered before enqueuing so that a reply arriving right after the write already
            // finds its pending entry.
            AddPendingTransmission(pendingGuid, pendingTransmission);
            TransmissionsQueue.Enqueue(transmission, deadline);
            // Uses the same Deadline as the enqueue, so the whole call stays within one time
            // budget.
            if (!pendingTransmission.ResetEvent.WaitOne(deadline))
            {
                Log(MethodBase.GetCurrentMethod(), "Failed to send message to kill list service");
                RemovePendingTransmission(ref pendingGuid);
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_002");
            }

            RemovePendingTransmission(ref pendingGuid);
            if (!string.IsNullOrEmpty(pendingTransmission.ErrorMessage))
            {
                throw new Exception(pendingTransmission.ErrorMessage);
            }

            return pendingTransmission;
        }

        /// <summary>
        /// A slot holding the empty-GUID string gets a new GUID; any other value means an operation
        /// on this slot is in flight, so it throws. Trace: empty, then g here, then SendMessage
        /// registers g, then RemovePendingTransmission resets it to empty; a second call while g is
        /// still set throws.
        /// </summary>
        protected void SetPendingGuid(ref string pendingGuid)
        {
            lock (PendingTransmissions)
            {
                if (pendingGuid.Equals(Guid.Empty.ToString()))
                {
                    pendingGuid = Guid.NewGuid().ToString();
                }
                else
                {
                    throw new NotSupportedException("Concurrent operation not supported");
                }
            }
        }

        /// <summary>
        /// Traces with or without the exception, and echoes the text to the console when running
        /// interactively.
        /// </summary>
        protected void Log(MethodBase methodBase, string text, Exception ex = null)
        {
            if (logProvider == null)
            {
                return;
            }

            if (ex == null)
            {
                logProvider.Trace(this, methodBase, text);
            }
            else
            {
                logProvider.Trace(this, methodBase, text, ex);
            }

            // UserInteractive is true for console or desktop sessions and false for services.
            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }

        /// <summary>
        /// Logs a warning that carries the exception argument even when it is null, and echoes the
        /// text to the console when running interactively.
        /// </summary>
        protected void LogWarning(MethodBase method, string text, Exception ex = null)
        {
            if (logProvider == null)
            {
                return;
            }

            logProvider.TraceWarning(this, method, text, ex);

            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }
    }
}
