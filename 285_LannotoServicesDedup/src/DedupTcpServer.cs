/*
 * Runs a TCP service that keeps one in-memory hash database and one kill-list manager per realm,
 * answers block lookup, tracking and kill-list requests from clients, and writes realm state to
 * disk. Each accepted connection gets a reader thread and a writer thread. The reader parses
 * messages, applies quick state changes and queues anything that needs a reply. The writer drains
 * that bounded queue, builds each batch of replies in one memory buffer and sends it in one call,
 * so replies leave in request order. Clients register a job token from a local address and then
 * handshake with it, and every later handler closes an unauthenticated connection. The realm
 * mappings, the loaded databases and the job tokens are each guarded by a lock on the object
 * itself, and each RealmMapping is also its own lock; the constructor runs its setup in a fixed
 * order, Start opens the listener, a five-minute timer unloads, times out and saves, and Close
 * saves everything before stopping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Timers;
using Lannoto.Base.Collections;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Base.Utilities.Threading;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using IProviderFactory = Lannoto.Contracts.IProviderFactory;
using Lannoto.Providers.Deduplication.Providers.KillList;
using Lannoto.Providers.Deduplication.Service;
using Lannoto.Providers.Deduplication.Service.KillList;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Resources.Strings;
using Timer = System.Timers.Timer;

namespace Lannoto.Services.Dedup
{
    using Constants = Lannoto.Contracts.Data.DataTransfer.Constants;

    public partial class DedupTcpServer : IDisposable, IJobAuthenticator
    {
        /// <summary>
        /// Source of the dedup provider and of every profile-folder path used here: the realm
        /// mappings file, the connection details file, the service folder and the checksum database
        /// folder.
        /// </summary>
        private readonly IProviderFactory providerFactory;
        /// <summary>
        /// Handed unchanged to every DedupServiceKillListManager that SetupKillListManagerForRealm
        /// creates.
        /// </summary>
        private readonly IKillListPathProvider killListPathProvider;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Read once from configuration in the constructor. ListenerThread binds to this port on
        /// all IPv4 interfaces.
        /// </summary>
        private readonly int tcpServerPort;
        private readonly IConfigurationProvider configurationProvider;
        /// <summary>
        /// Folder that holds one checksum database file per realm, named by RealmChecksumDbPath.
        /// SetupChecksumDbsPath sets it before any realm is checked or loaded.
        /// </summary>
        private string checksumDbsPath;
        /// <summary>
        /// Accepting socket. ListenerThread creates it, and StopListener closes and nulls it under
        /// lock(this), so a second close finds null and does nothing.
        /// </summary>
        private Socket listener;
        /// <summary>
        /// Thread running ListenerThread. Close waits for it with a timeout, and ListenerThread
        /// sets it back to null when it ends.
        /// </summary>
        private Thread serverThread;
        /// <summary>
        /// Hash databases currently loaded in memory, keyed by realm GUID; callers lock on the
        /// dictionary itself. Where code here holds both a mapping lock and this lock, it takes the
        /// mapping lock first. A realm can have a mapping without an entry here once
        /// UnloadUnusedHashDBs or UnloadHashDbReply has disposed its database.
        /// </summary>
        public Dictionary<Guid, HashDB> HashDbDictionary;
        /// <summary>
        /// Maps job id to auth token. AddAuthToken fills it and RemoveAuthToken empties it, both
        /// only for local clients, while ProcessHandshake and AuthenticateJob read it. Every access
        /// locks the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, string> activeAuthenticationTokensJobId;
        /// <summary>
        /// Realm mappings loaded from and saved to the realms mapping file. Locking this object
        /// guards its RealmMappings list, while each RealmMapping is locked separately for its own
        /// fields. It is only reassigned during constructor setup, before the listener starts.
        /// </summary>
        private MappingDetails realmMappingsFile;
        /// <summary>
        /// Service id and addresses, loaded by SetupDedupServiceDetails. The id must match the one
        /// a client sends in its handshake, and SaveConnectionDetails rewrites the address list.
        /// </summary>
        private ConfigDetails configDetails;
        /// <summary>
        /// Raises TimerElapsedEvent every five minutes (5 * 60 * 1000 ms). It is created disabled
        /// and only started once ListenerThread runs.
        /// </summary>
        private readonly Timer timer;
        /// <summary>
        /// Settings read from DedupOverride.txt by SetupOverRides. Every use checks it for null and
        /// falls back to constants or default behaviour.
        /// </summary>
        private DedupServiceOverrides serviceOverrides;
        /// <summary>
        /// Passed to each HashDB that InitialiseHashDbIfNeeded creates. True unless configuration
        /// disables dedup service error detection.
        /// </summary>
        private readonly bool errorDetectionEnabled;
        /// <summary>
        /// Set while TimerElapsedEvent is working, so an elapsed event that arrives during a slow
        /// pass skips its work instead of running alongside it.
        /// </summary>
        private bool timerRunning;
        /// <summary>
        /// Held for the whole find-or-create step of ProcessHandshake, so handshakes run that step
        /// one at a time and two first connections for one realm cannot both add a mapping.
        /// </summary>
        private readonly object loadLock = new object();
        /// <summary>
        /// Reads and writes the realms mapping file and the connection details file as JSON.
        /// </summary>
        private readonly SafeJsonSerializer jsonSerializer = new SafeJsonSerializer();

        /// <summary>
        /// Builds the service state from disk but does not listen; Start does that. A null
        /// killListPathProvider throws at once, and a null logProvider is replaced by
        /// BlankLogProvider. Any exception raised inside the setup block is logged rather than
        /// thrown.
        /// </summary>
        public DedupTcpServer(IProviderFactory providerFactory, IKillListPathProvider killListPathProvider,
            ILogProvider logProvider)
        {
            if (killListPathProvider == null)
            {
                throw new ArgumentNullException(nameof(killListPathProvider));
            }

            if (logProvider == null)
            {
                logProvider = BlankLogProvider.Instance;
            }

            this.killListPathProvider = killListPathProvider;
            this.logProvider = logProvider;

            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "=====================");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Starting Dedup Server");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "=====================");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"ProtocolVersion: {Assembly.GetExecutingAssembly().GetName().Version}");

                // Both collections are created before any setup step, because SetupRebuildStatus,
                // the first timer pass and the save routines all read them.
                activeAuthenticationTokensJobId = new Dictionary<string, string>();
                HashDbDictionary = new Dictionary<Guid, HashDB>();

                if (providerFactory == null)
                {
                    throw new ArgumentNullException(nameof(providerFactory));
                }

                this.providerFactory = providerFactory;
                // Every dedup setting below comes from this provider, so it must exist before the
                // port and the error-detection flag are read.
                configurationProvider = providerFactory.DedupProvider.CreateConfigurationProvider(
                    providerFactory.ProfileFolderProvider, logProvider);
                tcpServerPort = configurationProvider.DedupServiceServerPort;
                errorDetectionEnabled = !configurationProvider.DisableDedupServiceErrorDetection;
                // Setup order matters. The checksum path feeds RealmChecksumDbPath, and the
                // overrides feed the date check; SetupRebuildStatus uses both. SetupRebuildStatus
                // also needs the mappings that SetupRealmsMappings loads.
                SetupChecksumDbsPath();
                SetupOverRides();
                SetupRealmsMappings();
                SetupRebuildStatus();
                // Loads or creates configDetails. It must exist before the timer pass below, whose
                // save step calls SaveConnectionDetails.
                SetupDedupServiceDetails();
                // One timer pass runs synchronously now. No hash database is loaded yet, so
                // unloading and per-realm saving find nothing. SaveAllRealmsData still writes the
                // connection details and the mappings file, which persists any rebuild states and
                // upgrades applied during setup.
                TimerElapsedEvent(null, null);
                // Created disabled; ListenerThread starts it, so periodic unloading and saving
                // only begin once the server listens.
                timer = new Timer(5 * 60 * 1000) {Enabled = false};
                timer.Elapsed += TimerElapsedEvent;
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Dedup Server Started");
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to Start Dedup Server", e);
            }
        }

        /// <summary>
        /// Shuts down in a fixed order. It stops the timer so no periodic pass starts, then saves
        /// every loaded realm with serviceClosing true, so kill-list transactions are committed
        /// without being reopened. It then closes the listener and waits up to
        /// DedupServiceCloseTimeout for the server thread. Connection threads are not joined, and
        /// errors are logged rather than thrown.
        /// </summary>
        public void Close()
        {
            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Closing Dedup Server");

                if (timer.Enabled)
                {
                    timer.Stop();
                }

                SaveAllRealmsData(true);
                // Closing the listening socket makes the blocking Accept in ListenerThread throw,
                // which ends its loop.
                StopListener();
                Threads.Join(Constants.DedupServiceCloseTimeout, logProvider, this, MethodBase.GetCurrentMethod(), new[] { serverThread });
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "===================");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Dedup Server Closed");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "===================");
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Exception while closing Dedup Server", e);
            }
        }

        /// <summary>
        /// Adds nothing beyond Close. Any exception that still escapes is only logged.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Close();
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to close", e);
            }
        }

        /// <summary>
        /// Runs ListenerThread on a new thread and returns at once, so a bind failure only shows in
        /// that thread's log.
        /// </summary>
        public void Start()
        {
            serverThread = Threads.Create(ListenerThread, nameof(DedupTcpServer));
            serverThread.Start();
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Server Listener Thread started: " + serverThread.ManagedThreadId.ToString("D4"));
        }

        /// <summary>
        /// Starts the timer, binds and listens, then accepts connections forever. Each connection
        /// gets its own reader and writer thread sharing one SocketState. When the loop ends for
        /// any reason, the finally block closes the listener and clears serverThread.
        /// </summary>
        private void ListenerThread()
        {
            try
            {
                if (!timer.Enabled)
                {
                    timer.Start();
                }

                // IPAddress.Any with InterNetwork accepts IPv4 connections on every interface.
                // Listen keeps up to 100 pending connections.
                var localEp = new IPEndPoint(IPAddress.Any, tcpServerPort);
                listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                listener.Bind(localEp);
                listener.Listen(100);

                // The loop has no exit condition. It ends only when Accept throws, for example
                // after StopListener closes the socket.
                while (true)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Waiting for a connection");
                    var socket = listener.Accept();

                    var connectionAddr = socket.RemoteEndPoint.ToString();
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Client connected from: " + connectionAddr);
                    // Keep-alive lets the operating system notice a dead peer on an idle
                    // connection, so a blocked reader gets an error instead of waiting
                    // indefinitely.
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

                    // The write queue holds at most 16 pending messages. When the writer falls
                    // behind, the reader waits in Enqueue for up to DedupServerEnqueueTimeout.
                    var socketState = new SocketState
                    {
                        WriteBlockingQueue = new BlockingQueueV2<MessageTransmission>(16),
                        ClientSocket = socket
                    };

                    // The threads are started and never joined; each ends by itself when its side
                    // of the connection fails or closes.
                    var socketReadThread = Threads.Create(()=> { SocketRead(socketState); }, nameof(DedupTcpServer) + "SocketReader");
                    socketReadThread.Start();
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Socket read thread ID: " + socketReadThread.ManagedThreadId.ToString("D4") + " started for: " + connectionAddr);

                    var socketWriteThread = Threads.Create(()=> { SocketWrite(socketState); }, nameof(DedupTcpServer) + "SocketWriter");
                    socketWriteThread.Start();
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Socket write thread ID: " + socketWriteThread.ManagedThreadId.ToString("D4") + " started for: " + connectionAddr);
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Error on server thread", e);
            }
            finally
            {
                StopListener();
                serverThread = null;
            }
        }

        /// <summary>
        /// lock(this) serialises Close and the end of ListenerThread, since both can call this.
        /// Once the listener is null, later calls skip the close.
        /// </summary>
        private void StopListener()
        {
            lock (this)
            {
                if (listener != null)
                {
                    try
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Stopping listener");
                        listener.Close();
                        listener = null;
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Listener stopped");
                    }
                    catch (Exception e)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to stop listener", e);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one message at a time and dispatches on its type. AddAuthToken, RemoveAuthToken,
        /// TrackBlock, SetMaximumMemory and RebuildCompleted act here and send nothing back. The
        /// other handlers queue the message so the writer thread builds the reply. Any exception
        /// from a handler leaves the loop, and the finally block closes the socket and the queue,
        /// which ends the connection.
        /// </summary>
        private void SocketRead(SocketState state)
        {
            try
            {
                // Disposing this reader disposes the NetworkStream, not the socket; the finally
                // block closes the socket separately.
                using (var binaryReader =
                    new BinaryReader(new NetworkStream(state.ClientSocket)))
                {
                    while (true)
                    {
                        var received = new MessageTransmission();
                        received.Receive(binaryReader);

                        switch (received.MessageType)
                        {
                            case MessageType.Disconnect:
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Disconnect received");
                                // SocketWrite reads this flag, so the write failure expected after
                                // a deliberate disconnect is not logged as an error.
                                state.DisconnectedGracefully = true;
                                return;
                            case MessageType.AddAuthToken:
                                AddAuthToken(state, received);
                                break;
                            case MessageType.RemoveAuthToken:
                                RemoveAuthToken(state, received);
                                break;
                            case MessageType.Handshake:
                                ProcessHandshake(state, received);
                                break;
                            case MessageType.LookupBlockSend:
                                LookupBlock(state, received);
                                break;
                            case MessageType.TrackBlock:
                                TrackBlock(state, received);
                                break;
                            case MessageType.SaveData:
                                SaveData(state, received);
                                break;
                            case MessageType.SetMaximumMemory:
                                UserSetMaximumMemory(state, received);
                                break;
                            case MessageType.UntrackExact:
                                UntrackBlockExact(state, received);
                                break;
                            case MessageType.RebuildCompleted:
                                RebuildCompleted(state, received);
                                break;
                            case MessageType.CheckRealmRebuildStatus:
                                CheckRealmRebuildStatus(state, received);
                                break;
                            case MessageType.UnloadHashDb:
                                UnloadHashDb(state, received);
                                break;
                            case MessageType.Ping:
                                PingReceived(state, received);
                                break;
                            case MessageType.ClearRealmData:
                                ClearRealmData(state, received);
                                break;
                            // These kill-list requests need no reader-side work beyond the access
                            // stamp. HandleCommonMessageReceived queues them, and SocketWrite
                            // picks the matching reply method by type.
                            case MessageType.GetSequenceNo:
                            case MessageType.PutFullList:
                            case MessageType.GetBlocks:
                            case MessageType.RemoveKillBlocks:
                            case MessageType.UpdateVmSequenceNumber:
                            case MessageType.GetActiveVms:
                            case MessageType.GetBlocksToKillForRdf:
                            case MessageType.KillListSizeExceeded:
                            case MessageType.RemoveVmSequenceNo:
                            case MessageType.DeleteAndMoveKillBlocks:
                            case MessageType.SaveKillList:
                                HandleCommonMessageReceived(state, received);
                                break;
                            // An unknown type throws, which ends the read loop and closes the
                            // connection.
                            default:
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Unknown message received {received.MessageType}");
                                throw new NotSupportedException($"Unknown message received {received.MessageType}");
                        }
                    }
                }
            }
            catch (EndOfStreamException e)
            {
                // End of stream means the client closed its side without sending Disconnect, so
                // this is logged only as a warning.
                logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Possible Disconnect no more data to read from socket from client: {state.ClientSocket?.RemoteEndPoint} :: {e.Message}");
            }
            catch (MessageReceiveException e) when (e.InnerException is EndOfStreamException)
            {
                // The filtered clause must stay above the general MessageReceiveException clause.
                // Otherwise an end-of-stream wrapped by Receive would be logged as a receive
                // error.
                logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Possible Disconnect no more data to read from socket from client: {state.ClientSocket?.RemoteEndPoint} :: {e.Message}");
            }
            catch (MessageReceiveException e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Receive Data Error", e);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Socket Reader Error", e);
            }
            finally
            {
                // Runs on every exit, graceful or not. Closing the queue is how the reader stops
                // the writer, which leaves its loop when DequeueAll returns null.
                try
                {
                    CloseSocket(state);
                    state.WriteBlockingQueue.Close();
                }
                catch (Exception e)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Socket Reader Finally Exception", e);
                }
            }
        }

        /// <summary>
        /// Each pass takes every queued message at once, serialises the matching replies into one
        /// reused MemoryStream, and sends the batch with one Write and Flush. Messages come out in
        /// queue order, so replies leave in the order the reader received the requests. Most reply
        /// methods catch their own errors and send an error code. A few, such as the handshake and
        /// lookup replies, rethrow; that lands in the catch below and closes the connection.
        /// </summary>
        private void SocketWrite(SocketState state)
        {
            try
            {
                // This NetworkStream does not own the socket, so disposing it on exit leaves the
                // closing to CloseSocket.
                using (var memoryStream = new MemoryStream())
                using (var memoryStreamBinaryWriter = new BinaryWriter(memoryStream))
                using (var networkStream = new NetworkStream(state.ClientSocket))
                {
                    while (true)
                    {
                        // Rewind and truncate, so each batch starts with an empty buffer.
                        // GetBuffer below then holds exactly this batch in its first Length bytes.
                        memoryStreamBinaryWriter.Seek(0, SeekOrigin.Begin);
                        memoryStreamBinaryWriter.BaseStream.SetLength(0);
                        // Waits with no deadline for queued messages. A null result means the
                        // queue was closed, and the writer stops.
                        var messagesToSend = state.WriteBlockingQueue.DequeueAll(Deadline.Infinite);

                        if (messagesToSend == null)
                        {
                            break;
                        }

                        foreach (var messageTransmission in messagesToSend)
                        {
                            switch (messageTransmission.MessageType)
                            {
                                // The handshake reply reads Authenticated and InsufficientMemory
                                // from the state. ProcessHandshake sets both before queuing, so
                                // the reply reflects the finished handshake.
                                case MessageType.Handshake:
                                    ProcessHandShakeReply(state, memoryStreamBinaryWriter);
                                    break;
                                case MessageType.LookupBlockSend:
                                    LookupBlockReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.UntrackExact:
                                    UntrackExactReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.CheckRealmRebuildStatus:
                                    CheckRealmRebuildStatusReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.UnloadHashDb:
                                    UnloadHashDbReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.Ping:
                                    PingReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.SaveData:
                                    SaveDataReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.ClearRealmData:
                                    ClearRealmDataReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.GetSequenceNo:
                                    GetSequenceNumberReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.PutFullList:
                                    PutFullListReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.GetBlocks:
                                    GetBlocksReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.RemoveKillBlocks:
                                    RemoveKillBlocksReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.DeleteAndMoveKillBlocks:
                                    DeleteAndMoveKillBlocksReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.UpdateVmSequenceNumber:
                                    UpdateVmSequenceNoReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.GetActiveVms:
                                    GetActiveVmsReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.GetBlocksToKillForRdf:
                                    GetBlocksToKillForRdfReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.KillListSizeExceeded:
                                    KillListSizeExceededReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.RemoveVmSequenceNo:
                                    RemoveVmSequenceNoReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                case MessageType.SaveKillList:
                                    SaveKillListReply(state, messageTransmission.MessagePayload,
                                        memoryStreamBinaryWriter);
                                    break;
                                default:
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Unknown message type socket write {messageTransmission.MessageType}");
                                    throw new NotSupportedException($"Unknown message type socket write {messageTransmission.MessageType}");
                            }
                        }

                        // Copy the whole buffer in one instruction to minimise lock time
                        networkStream.Write(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
                        // The flush pushes the whole batch out before the next blocking dequeue.
                        networkStream.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                // Any serialisation or network failure closes the socket and the queue. The
                // reader's next receive on the closed socket then fails, so its thread ends too.
                try
                {
                    // After a deliberate Disconnect the reader has already closed the socket, so a
                    // failing write is expected and not logged.
                    if (!state.DisconnectedGracefully)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Socket Writer Error", e);
                    }

                    CloseSocket(state);
                    state.WriteBlockingQueue.Close();
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Socket Writer Inner Exception", ex);
                }
            }
        }

        /// <summary>
        /// Called by both connection threads and by Authenticated, possibly more than once for the
        /// same state. After the first call ClientSocket is null, so later calls skip all work. The
        /// remote end point is read first because it cannot be read once the socket is closed.
        /// </summary>
        private void CloseSocket(SocketState state)
        {
            try
            {
                if (state?.ClientSocket != null)
                {
                    var endPoint = state.ClientSocket.RemoteEndPoint;

                    // Shutdown and Disconnect are only attempted while the socket reports itself
                    // connected; Close runs in either case.
                    if (state.ClientSocket.Connected)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Closing socket for client: {endPoint}");
                        state.ClientSocket.Shutdown(SocketShutdown.Both);
                        state.ClientSocket.Disconnect(true);
                    }

                    state.ClientSocket.Close();
                    state.ClientSocket = null;
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Socket for client: {endPoint} closed");
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), state?.ClientSocket?.RemoteEndPoint!=null ? $"Socket of client {state.ClientSocket.RemoteEndPoint} could not be closed" : "Socket could not be closed", e);
            }
        }

        /// <summary>
        /// Gate for every request handler except the token and handshake messages. A failed check
        /// closes the socket as a side effect, and the caller returns without replying; the
        /// reader's next receive then fails. For example, a TrackBlock sent before a successful
        /// Handshake closes the connection with no reply.
        /// </summary>
        private bool Authenticated(SocketState state)
        {
            if (state.Authenticated)
            {
                return true;
            }

            CloseSocket(state);

            return false;
        }

        #region Auth Token

        /// <summary>
        /// Registers a job's token, so a later handshake from any address can prove it belongs to
        /// that job. Only a client on a local address may add a token; other clients are logged and
        /// ignored. A job id already present keeps its first token, and an empty job id or token is
        /// dropped. No reply is sent.
        /// </summary>
        private void AddAuthToken(SocketState state, MessageTransmission messageTransmission)
        {
            var remoteIp = ((IPEndPoint) state.ClientSocket.RemoteEndPoint).Address.ToString();

            if (NetworkingUtilities.IsLocalIpAddress(remoteIp))
            {
                var request = (AddAuthTokenTransmission) messageTransmission.MessagePayload;
                try
                {
                    lock (activeAuthenticationTokensJobId)
                    {
                        if (!activeAuthenticationTokensJobId.ContainsKey(request.JobId) &&
                            !string.IsNullOrEmpty(request.JobId) && !string.IsNullOrEmpty(request.AuthToken))
                        {
                            activeAuthenticationTokensJobId.Add(request.JobId, request.AuthToken);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Add Auth Token failed");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Client: {state.ClientSocket.RemoteEndPoint}");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                    throw;
                }
            }
            else
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Add Auth Token ignored since client " + remoteIp +
                                                                       " is not coming from localhost");
            }
        }

        /// <summary>
        /// Drops a job's token and strips that token from every realm mapping's RealmTokens list.
        /// UnloadUnusedHashDBs only unloads a realm whose token list is empty, so a token left
        /// behind would keep that realm's database in memory. Only local clients may do this, and
        /// no reply is sent.
        /// </summary>
        private void RemoveAuthToken(SocketState state, MessageTransmission messageTransmission)
        {
            var remoteIp = ((IPEndPoint) state.ClientSocket.RemoteEndPoint).Address.ToString();

            if (NetworkingUtilities.IsLocalIpAddress(remoteIp))
            {
                var request = (RemoveAuthTokenTransmission) messageTransmission.MessagePayload;
                try
                {
                    lock (activeAuthenticationTokensJobId)
                    {
                        // authToken stays null when the job id is unknown, so the realm scan below
                        // is skipped.
                        if (activeAuthenticationTokensJobId.TryGetValue(request.JobId, out var authToken))
                        {
                            activeAuthenticationTokensJobId.Remove(request.JobId);
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                "Removed Auth Token for JobId " + request.JobId);
                        }

                        if (!string.IsNullOrEmpty(authToken))
                        {
                            var mappingsWithToken = new List<Guid>();

                            List<RealmMapping> lockedList;
                            lock (realmMappingsFile)
                            {
                                // The list is copied under the list lock and each mapping is then
                                // locked on its own, so the list lock is not held while mapping
                                // locks are taken.
                                lockedList = new List<RealmMapping>(realmMappingsFile.RealmMappings);
                            }

                            foreach (var mapping in lockedList)
                            {
                                lock (mapping)
                                {
                                    // Remove returns true only when the token was present, so the
                                    // count logged below is the number of realms that held it.
                                    if (mapping.RealmTokens.Remove(authToken))
                                    {
                                        mappingsWithToken.Add(mapping.RealmGuid);
                                    }
                                }
                            }

                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Removed {mappingsWithToken.Count} token realm items");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Remove Auth Token failed");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Client: {state.ClientSocket.RemoteEndPoint}");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                    throw;
                }
            }
            else
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Remove Auth Token ignored since client " +
                                                                       remoteIp + " is not coming from localhost");
            }
        }

        #endregion

        #region Requests

        /// <summary>
        /// Authenticates the connection and gets its realm ready. The token must equal the one
        /// registered for the job id, and the service id must match configDetails.Id ignoring case.
        /// A mismatched service id throws, so the connection closes with no reply. A valid
        /// handshake loads or creates the realm's mapping, hash database and kill-list manager, and
        /// records the token in the mapping. A wrong token is not an error: the reply carries
        /// Success false, and every later request then closes the connection.
        /// </summary>
        private void ProcessHandshake(SocketState state, MessageTransmission messageTransmission)
        {
            var requestPayload = (HandshakeTransmission) messageTransmission.MessagePayload;

            try
            {
                string authToken = null;
                lock (activeAuthenticationTokensJobId)
                {
                    if (activeAuthenticationTokensJobId.ContainsKey(requestPayload.JobId))
                    {
                        authToken = activeAuthenticationTokensJobId[requestPayload.JobId];
                    }
                }

                if (authToken != null && requestPayload.AuthenticationToken == authToken)
                {
                    if (!configDetails.Id.Equals(requestPayload.DedupServiceId,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            "Dedup Service ID Mismatch - Passed dedup service id: " + configDetails.Id +
                            " does not match with the provided ID: " + requestPayload.DedupServiceId);
                        throw new Exception("ALTERR_DEDUPTCPSERVER_100");
                    }

                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Getting LoadLock");
                    // loadLock covers both the lookup and the creation, so two concurrent first
                    // handshakes for one realm cannot each add a mapping.
                    lock (loadLock)
                    {
                        RealmMapping mapping;

                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Getting RealmMapping: {requestPayload.RealmId}");
                        mapping = GetRealmMappingThreadSafe(requestPayload.RealmId);
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Got RealmMapping: {mapping?.RealmGuid}");

                        var newRealmMapping = false;
                        var insufficientMemory = false;
                        var isNewMapping = mapping == null;

                        if (isNewMapping)
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                "Adding new realm mapping: " + requestPayload.RealmId);
                            // LastSaveTime is one second before LastAccessed, so the new realm
                            // counts as changed and a later periodic save writes it. For example,
                            // a realm created at 10:00:00 gets LastSaveTime 09:59:59 and
                            // LastAccessed 10:00:00.
                            mapping = new RealmMapping
                            {
                                RealmGuid = requestPayload.RealmId,
                                RealmTokens = new List<string>
                                {
                                },
                                LastSaveTime = DateTime.UtcNow.AddSeconds(-1),
                                LastAccessed = DateTime.UtcNow
                            };

                            try
                            {
                                // With newRealm true, a realm that has no database file gets an
                                // empty one saved at once. The result is true only when an
                                // existing file could not be used.
                                newRealmMapping = InitialiseHashDbIfNeeded(requestPayload.RealmId, true);
                                // Created with newRealm true before the mapping is listed. The
                                // call near the end of the handshake then finds a manager already
                                // set and does nothing.
                                SetupKillListManagerForRealm(mapping, true);

                                lock (realmMappingsFile)
                                {
                                    // The mapping is listed and the mappings file saved only if
                                    // the hash database initialised. On insufficient memory, the
                                    // new mapping is neither added nor saved.
                                    realmMappingsFile.RealmMappings.Add(mapping);
                                }

                                SaveRealmMappings();
                            }
                            catch (InsufficientMemoryException e)
                            {
                                // Insufficient memory does not fail the handshake; it is reported
                                // to the client through the handshake reply.
                                insufficientMemory = true;
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    $"Insufficient memory detected while initialising HashDb for Realm {requestPayload.RealmId}",
                                    e);
                            }

                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                "New realm mapping: " + requestPayload.RealmId + " added");
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                "Count of realm mappings: " + realmMappingsFile.RealmMappings.Count);
                        }

                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Getting RealmMapping Lock: {mapping?.RealmGuid}");
                        lock (mapping)
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Processing RealmMapping Init: {mapping.RealmGuid}");

                            // An existing realm may have been unloaded since its last use. Its
                            // database is loaded again here and checked against the checksum the
                            // mapping stored at its last save.
                            if (!isNewMapping)
                            {
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    "Initialising Hash DB for existing mapping: " + requestPayload.RealmId);
                                try
                                {
                                    newRealmMapping = InitialiseHashDbIfNeeded(requestPayload.RealmId, false, mapping.HashDbChecksum);
                                }
                                catch (InsufficientMemoryException e)
                                {
                                    insufficientMemory = true;
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                        $"Insufficient memory detected while reloading HashDb for Realm {requestPayload.RealmId}",
                                        e);
                                }

                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    "Hash DB for mapping: " + requestPayload.RealmId + " initialise finished");
                            }

                            UpdateLastAccess(mapping);

                            // With too little memory, the kill-list manager is released and the
                            // token is not recorded, so nothing holds the realm in memory.
                            if (insufficientMemory)
                            {
                                DestoreKillListManagerForRealm(mapping);
                            }
                            else
                            {
                                // A load failure or checksum mismatch marks the realm Required.
                                // The client learns this through CheckRealmRebuildStatus.
                                if (newRealmMapping)
                                {
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                        $"Realm: {mapping.RealmGuid} requires rebuild after initialisation");
                                    Rebuild(mapping);
                                }

                                // Recreates the kill-list manager when the realm was unloaded, and
                                // does nothing if one already exists.
                                SetupKillListManagerForRealm(mapping);

                                // Each token is recorded once per realm. A non-empty RealmTokens
                                // list stops UnloadUnusedHashDBs from unloading the realm.
                                if (!mapping.RealmTokens.Exists(tokenRealm => tokenRealm.Equals(authToken)))
                                {
                                    mapping.RealmTokens.Add(authToken);
                                }
                            }

                            UpdateLastAccess(mapping);
                        }

                        state.InsufficientMemory = insufficientMemory;
                    }

                    // Set only after the realm is ready. Every later handler uses RealmIdGuid to
                    // find the mapping and the database.
                    state.RealmIdGuid = requestPayload.RealmId;
                    state.Authenticated = true;
                }
                else
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"Connection from: {state.ClientSocket.RemoteEndPoint} is not authenticated");
                }

                // Queued on both the success path and the bad-token path, so the client gets a
                // reply unless an exception was thrown above.
                state.WriteBlockingQueue.Enqueue(messageTransmission, Constants.DedupServerEnqueueTimeout);
            }
            catch (Exception e)
            {
                // Any exception is logged with the client and realm, then rethrown. The reader
                // then closes the connection without sending a handshake reply.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Handshake failed");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Client: {state.ClientSocket.RemoteEndPoint}");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"RealmId: {requestPayload.RealmId}");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// Creates the realm's kill-list manager only when none exists, so repeated calls do
        /// nothing. The byte cap comes from the override file when one was read, otherwise from
        /// Constants.KillListCapValue. newRealm is passed on to Initialise.
        /// </summary>
        private void SetupKillListManagerForRealm(RealmMapping mapping, bool newRealm = false)
        {
            lock (mapping)
            {
                if (mapping.DedupServiceKillListManager == null)
                {
                    var capAtBytes = serviceOverrides?.KillListCapValue ?? Constants.KillListCapValue;

                    mapping.DedupServiceKillListManager = new DedupServiceKillListManager(
                        mapping.RealmGuid.ToString(),
                        capAtBytes,
                        killListPathProvider,
                        configurationProvider, 
                        logProvider);

                    mapping.DedupServiceKillListManager.Initialise(newRealm);
                }
            }
        }

        /// <summary>
        /// Disposes and clears the manager; a realm without one is left as it is.
        /// SetupKillListManagerForRealm can create it again later.
        /// </summary>
        private void DestoreKillListManagerForRealm(RealmMapping mapping)
        {
            lock (mapping)
            {
                mapping.DedupServiceKillListManager?.Dispose();
                mapping.DedupServiceKillListManager = null;
            }
        }

        /// <summary>
        /// Commits the kill-list transactions. reOpenTransaction is false when the service is
        /// closing, so no new transaction is left open. The manager must exist, otherwise the call
        /// throws and the caller's save fails.
        /// </summary>
        private void SaveKillListManagerForRealm(RealmMapping mapping, bool reOpenTransaction)
        {
            lock (mapping)
            {
                mapping.DedupServiceKillListManager.CommitAllTransactions(reOpenTransaction);
            }
        }

        /// <summary>
        /// Applies a client memory limit to the realm's loaded hash database. When SetMaximumMemory
        /// returns true, the realm is marked Required; Rebuild only does that from NotRequired.
        /// Nothing is sent back, and a failure is logged and rethrown, which closes the connection.
        /// </summary>
        private void UserSetMaximumMemory(SocketState state, MessageTransmission messageTransmission)
        {
            if (!Authenticated(state))
            {
                return;
            }

            var data = (SetMaximumMemoryTransmission) messageTransmission.MessagePayload;

            try
            {
                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid, true);
                lock (mapping)
                {
                    UpdateLastAccess(mapping);
                    if (GetHashDb(state.RealmIdGuid, true).SetMaximumMemory(data.MaximumMemory))
                    {
                        Rebuild(mapping);
                    }
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"User Set Maximum Memory failed {state.RealmIdGuid}");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Client: {state.ClientSocket.RemoteEndPoint}");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"MaximumMemory: {data.MaximumMemory}");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// The untrack itself runs on the writer thread, in UntrackExactReply, so its outcome can
        /// go into the reply.
        /// </summary>
        private void UntrackBlockExact(SocketState state, MessageTransmission messageTransmission)
        {
            if (!Authenticated(state))
            {
                return;
            }

            state.WriteBlockingQueue.Enqueue(messageTransmission, Constants.DedupServerEnqueueTimeout);
        }

        /// <summary>
        /// Adds one block to the realm's hash database; no reply is sent. In normal mode the realm
        /// must be NotRequired. In rebuild mode it is refused only in ReBuildError, so a client can
        /// feed blocks while the realm is Required or ReBuilding. A refusal throws, which closes
        /// the connection.
        /// </summary>
        private void TrackBlock(SocketState state, MessageTransmission messageTransmission)
        {
            if (!Authenticated(state))
            {
                return;
            }

            var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid, true);
            lock (mapping)
            {
                UpdateLastAccess(mapping);
                var data = (TrackBlockTranmission) messageTransmission.MessagePayload;

                if (IsRebuildRequired(mapping, data.RebuildMode))
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        "Rebuild Required - Track block failed");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"Connection: {state.ClientSocket.RemoteEndPoint}");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"RealmIdGuid: {state.RealmIdGuid}");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"RebuildMode: {data.RebuildMode}");
                    throw new Exception("ALTERR_DEDUPTCPSERVER_103");
                }

                HashDB hashDb = null;
                try
                {
                    hashDb = GetHashDb(state.RealmIdGuid, true);
                    hashDb.TrackBlock(data.BlockDedup);
                    // Each block tracked during a rebuild refreshes LastRebuildEventTime. This
                    // keeps MonitorRebuildingRealmsProgress from timing the rebuild out while
                    // blocks keep arriving.
                    if (data.RebuildMode && mapping.RebuildState == RebuildState.ReBuilding)
                    {
                        mapping.LastRebuildEventTime = DateTime.UtcNow;
                    }
                }
                catch (CorruptedStateException)
                {
                    // Corruption is absorbed rather than thrown. During a rebuild the realm moves
                    // from ReBuilding to ReBuildError. Otherwise the database is emptied and the
                    // realm marked Required, so a client rebuilds it.
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        "hashdb corruption detected. Resetting hashdb");
                    if (data.RebuildMode)
                    {
                        RebuildError(mapping);
                    }
                    else
                    {
                        hashDb?.Reset();
                        Rebuild(mapping);
                    }
                }
                catch (Exception e)
                {
                    // Any other failure is logged with every field of the block and rethrown,
                    // which closes the connection.
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Track block failed");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"Connection: {state.ClientSocket.RemoteEndPoint}");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"RealmIdGuid: {state.RealmIdGuid}");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"PlaintextChecksum: {data.BlockDedup.PlaintextChecksum}");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"PlaintextLength: {data.BlockDedup.PlaintextLength}");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"RawDataFileId: {data.BlockDedup.RawDataFileId}");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"RawDataFileOffset: {data.BlockDedup.RawDataFileOffset}");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"SanityCheckCount: {data.BlockDedup.SanityCheckCount}");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"IsPayloadSaved: {data.BlockDedup.IsPayloadSaved}");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"IsBlank: {data.BlockDedup.IsBlank}");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
                    throw;
                }
            }
        }

        /// <summary>
        /// The rebuild check runs here on the reader thread and throws when the realm is in any
        /// state but NotRequired, which closes the connection. It also stamps LastAccessed. The
        /// lookup itself happens later in LookupBlockReply on the writer thread.
        /// </summary>
        private void LookupBlock(SocketState state, MessageTransmission messageTransmission)
        {
            if (!Authenticated(state))
            {
                return;
            }

            if (IsRebuildRequired(state.RealmIdGuid))
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Rebuild Required - Lookup failed");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Connection: {state.ClientSocket.RemoteEndPoint}");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"RealmIdGuid: {state.RealmIdGuid}");
                throw new Exception("ALTERR_DEDUPTCPSERVER_104");
            }

            state.WriteBlockingQueue.Enqueue(messageTransmission, Constants.DedupServerEnqueueTimeout);
        }

        /// <summary>
        /// Stamps LastAccessed for a non-empty realm id and leaves the state work to
        /// CheckRealmRebuildStatusReply. UpdateLastAccess by GUID throws when the realm has no
        /// mapping, which closes the connection.
        /// </summary>
        private void CheckRealmRebuildStatus(SocketState state, MessageTransmission messageTransmission)
        {
            if (!Authenticated(state))
            {
                return;
            }

            if (!state.RealmIdGuid.Equals(Guid.Empty))
            {
                UpdateLastAccess(state.RealmIdGuid);
            }

            state.WriteBlockingQueue.Enqueue(messageTransmission, Constants.DedupServerEnqueueTimeout);
        }

        /// <summary>
        /// A client reports that its rebuild finished. The realm moves to NotRequired only if it is
        /// still ReBuilding, so a report that arrives after a timeout moved it to ReBuildError
        /// changes nothing. No reply is sent.
        /// </summary>
        public void RebuildCompleted(SocketState state, MessageTransmission messageTransmission)
        {
            if (!Authenticated(state))
            {
                return;
            }

            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                $"Getting RealmMapping: {state.RealmIdGuid}");
            RealmMapping mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                $"Getting RealmMapping Lock: {state.RealmIdGuid}");
            if (mapping != null)
            {
                lock (mapping)
                {
                    try
                    {
                        UpdateLastAccess(mapping);
                        ChangeMappingState(mapping, RebuildState.NotRequired, RebuildState.ReBuilding);
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Realm ID {state.RealmIdGuid} Rebuild Completed");
                    }
                    catch (Exception e)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Rebuild Complete Failed");
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Connection: {state.ClientSocket.RemoteEndPoint}");
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"RealmIdGuid: {state.RealmIdGuid}");
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
                        throw;
                    }
                }
            }
            else
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Realm ID {state.RealmIdGuid} Rebuild Completed could not be set. Realm not found.");
            }
        }

        /// <summary>
        /// The access stamp is applied here, and the save itself runs in SaveDataReply on the
        /// writer thread.
        /// </summary>
        private void SaveData(SocketState state, MessageTransmission messageTransmission)
        {
            if (!Authenticated(state))
            {
                return;
            }

            if (!state.RealmIdGuid.Equals(Guid.Empty))
            {
                UpdateLastAccess(state.RealmIdGuid);
            }

            state.WriteBlockingQueue.Enqueue(messageTransmission, Constants.DedupServerEnqueueTimeout);
        }

        /// <summary>
        /// Queued for UnloadHashDbReply. The access stamp makes LastAccessed later than
        /// LastSaveTime until the unload's own save sets both dates again.
        /// </summary>
        private void UnloadHashDb(SocketState state, MessageTransmission messageTransmission)
        {
            if (!Authenticated(state))
            {
                return;
            }

            if (!state.RealmIdGuid.Equals(Guid.Empty))
            {
                UpdateLastAccess(state.RealmIdGuid);
            }

            state.WriteBlockingQueue.Enqueue(messageTransmission, Constants.DedupServerEnqueueTimeout);
        }

        /// <summary>
        /// Ping needs no realm state, so it only checks authentication before queuing the Pong.
        /// </summary>
        private void PingReceived(SocketState state, MessageTransmission messageTransmission)
        {
            if (!Authenticated(state))
            {
                return;
            }

            state.WriteBlockingQueue.Enqueue(messageTransmission, Constants.DedupServerEnqueueTimeout);
        }

        /// <summary>
        /// Queued for ClearRealmDataReply after the access stamp. The rebuild marking and the save
        /// both happen on the writer thread.
        /// </summary>
        private void ClearRealmData(SocketState state, MessageTransmission messageTransmission)
        {
            if (!Authenticated(state))
            {
                return;
            }

            if (!state.RealmIdGuid.Equals(Guid.Empty))
            {
                UpdateLastAccess(state.RealmIdGuid);
            }

            state.WriteBlockingQueue.Enqueue(messageTransmission, Constants.DedupServerEnqueueTimeout);
        }

        /// <summary>
        /// Shared entry for the kill-list message types: authenticate, stamp the realm as accessed,
        /// and queue. SocketWrite selects the reply method by message type.
        /// </summary>
        private void HandleCommonMessageReceived(SocketState state, MessageTransmission messageTransmission)
        {
            if (!Authenticated(state))
            {
                return;
            }

            if (!state.RealmIdGuid.Equals(Guid.Empty))
            {
                UpdateLastAccess(state.RealmIdGuid);
            }

            state.WriteBlockingQueue.Enqueue(messageTransmission, Constants.DedupServerEnqueueTimeout);
        }

        #endregion

        #region RequestSends

        /// <summary>
        /// Writes the handshake result into the batch buffer. It carries only success and whether
        /// memory ran short, not the token or any realm data.
        /// </summary>
        private void ProcessHandShakeReply(SocketState state, BinaryWriter memoryStreamBinaryWriter)
        {
            var handShakeTransmission = new MessageTransmission
            {
                MessageType = MessageType.HandshakeReceive,
                MessagePayload = new HandshakeReceiveTransmission
                {
                    Success = state.Authenticated,
                    InsufficientMemory = state.InsufficientMemory
                }
            };

            try
            {
                handShakeTransmission.Send(memoryStreamBinaryWriter);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Handshake failed");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Connection: {state.ClientSocket.RemoteEndPoint}");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"RealmIdGuid: {state.RealmIdGuid}");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// Looks the checksum up under the mapping lock. Corruption resets the database, marks the
        /// realm Required and answers with a synthetic NotPresent block. Any other error is logged
        /// and rethrown, which closes the connection.
        /// </summary>
        private void LookupBlockReply(SocketState state, ITransmission messageTransmission,
            BinaryWriter memoryStreamBinaryWriter)
        {
            var messageTransmissionLookup = (LookupBlockSendTransmission) messageTransmission;
            try
            {
                BlockDedup block;
                HashDB hashDb = null;
                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid, true);
                lock (mapping)
                {
                    try
                    {
                        hashDb = GetHashDb(state.RealmIdGuid, true);
                        block = hashDb.LookupBlock(messageTransmissionLookup.PlaintextChecksum);

                        // A block found Present is removed from the realm's kill list as part of
                        // the lookup, matched by file id, offset and checksum.
                        if (block.State == BlockDedup.Status.Present)
                        {
                            mapping.DedupServiceKillListManager.RemoveBlock(new KillBlock(block.RawDataFileId, block.RawDataFileOffset, block.PlaintextChecksum));
                        }
                    }
                    catch (CorruptedStateException)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            "hashdb corruption detected. Resetting hashdb");
                        hashDb?.Reset();
                        Rebuild(mapping);
                        // The synthetic block keeps the requested checksum, so the reply still
                        // identifies the block, and reports it as not present with all sanity
                        // checks failed.
                        block = new BlockDedup
                        {
                            PlaintextChecksum = messageTransmissionLookup.PlaintextChecksum,
                            SanityCheckCount = BlockDedup.SanityCheckStatus.AllSanityCheckFailed,
                            State = BlockDedup.Status.NotPresent
                        };
                    }
                }

                var replyTransmission = new MessageTransmission
                {
                    MessageType = MessageType.LookupBlockReceive,
                    MessagePayload = new LookupBlockReceiveTransmission {BlockDedup = block}
                };

                replyTransmission.Send(memoryStreamBinaryWriter);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Lookup block failed");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Connection: {state.ClientSocket.RemoteEndPoint}");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"RealmIdGuid: {state.RealmIdGuid}");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"PlaintextChecksum: {messageTransmissionLookup.PlaintextChecksum}");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"PlainTextLength: {messageTransmissionLookup.PlainTextLength}");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// Unlike LookupBlockReply, failures are caught and sent back as an error code, so the
        /// connection stays open.
        /// </summary>
        private void UntrackExactReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            var errorMsg = "";

            try
            {
                var untrackRequest = (UntrackBlockExactTransmission)messageTransmission;
                PerfomUntrack(state.RealmIdGuid, untrackRequest.Checksums, untrackRequest.RawDataFileIDs,
                    untrackRequest.RawDataFileOffsets, state.ClientSocket.RemoteEndPoint.ToString(),
                    true);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "An error has occurred while untracking blocks", e);

                errorMsg = "ALTERR_DEDUPTCPSERVER_112";
            }

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.UntrackExactResponse,
                MessagePayload = new UntrackBlockExactResponseTransmission() { ErrorMessage = errorMsg }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
        }

        /// <summary>
        /// Removes the listed blocks from the hash database and, when asked, from the kill list.
        /// The three lists are read in parallel by index, with the count taken from checksums, so
        /// the other two must be at least that long. Before touching the database,
        /// CheckRealmMappingsRequiresSave writes LastSaveTime as DateTime.MinValue to the mappings
        /// file. Until a later save stamps a real time, a restart sees LastAccessed after
        /// LastSaveTime.
        /// </summary>
        private void PerfomUntrack(Guid realmGuid, IList<byte[]> checksums, IList<ushort> rawDataFileIDs, IList<long> rawDataFileOffsets, String endPointAddress, bool removeFromKillList)
        {
            var mapping = GetRealmMappingThreadSafe(realmGuid);
            CheckRealmMappingsRequiresSave(mapping);
            lock (mapping)
            {
                // A realm already awaiting a rebuild is not edited. Its database is emptied when
                // it is next saved or when a client starts the rebuild.
                if (!IsRebuildRequired(mapping))
                {
                    var count = checksums.Count;
                    var hashDb = GetHashDb(realmGuid, true);
                    // The first failing block stops the loop. The database is reset and the realm
                    // marked Required, and the remaining blocks are not untracked.
                    for (var i = 0; i < count; i++)
                    {
                        try
                        {
                            hashDb.UntrackBlockExact(
                                checksums[i], rawDataFileIDs[i], rawDataFileOffsets[i]
                            );
                        }
                        catch (CorruptedStateException)
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                "hashdb corruption detected. Resetting hashdb");
                            hashDb.Reset();
                            Rebuild(mapping);
                            break;
                        }
                        catch (Exception e)
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Untrack Exact failed");
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Connection: " + endPointAddress);
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"RealmIdGuid: {realmGuid}");
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                "Checksum: " + Convert.ToBase64String(checksums[i]));
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"RawDataFileId: {rawDataFileIDs[i]}");
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"RawDataFileOffset: {rawDataFileOffsets[i]}");
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
                            hashDb.Reset();
                            Rebuild(mapping);
                            break;
                        }
                    }
                }

                // Kill-list removal covers every listed block, even when the database step was
                // skipped or stopped early. The ushort file id is widened to int for KillBlock,
                // and RdfCleanupRemoveBlocks receives the same entries as RemoveBlocks.
                if (removeFromKillList)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Removing blocks from killlist");
                    var killBlockEntries = new List<KillBlock>();
                    int killListBlockCount = checksums.Count;
                    for (int i = 0; i < killListBlockCount; i++)
                    {
                        killBlockEntries.Add(
                            new KillBlock(
                                (int) rawDataFileIDs[i], rawDataFileOffsets[i], checksums[i])
                        );
                    }

                    mapping.DedupServiceKillListManager.RemoveBlocks(killBlockEntries);
                    mapping.DedupServiceKillListManager.RdfCleanupRemoveBlocks(killBlockEntries);
                }
            }
        }

        /// <summary>
        /// Tells the client what to do about its realm and may start a rebuild. If the realm is
        /// Required and the client can rebuild, the database is emptied, the realm moves to
        /// ReBuilding, and the reply says Required, meaning go ahead. A client that cannot rebuild
        /// gets RequiredCannotRebuild and the state stays. The move to ReBuilding happens under the
        /// mapping lock, so a second client asking next sees ReBuilding and only one client is told
        /// to rebuild.
        /// </summary>
        private void CheckRealmRebuildStatusReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            var checkRealmRebuildStatusSend = (CheckRealmRebuildStatusSend) messageTransmission;
            var rebuildState = RebuildState.NotRequired;
            var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
            
            lock (mapping)
            {
                switch (mapping.RebuildState)
                {
                    case RebuildState.Required:
                        if (checkRealmRebuildStatusSend.CanPerformRebuild)
                        {
                            rebuildState = RebuildState.Required;
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Resetting hash db {mapping.RealmGuid}");
                            // ResetHashDb clears the stored checksum before emptying the database.
                            // A restart during the rebuild then cannot accept the realm file on
                            // disk as matching.
                            ResetHashDb(mapping);
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Hash db Reset {mapping.RealmGuid}");
                            ReBuilding(mapping);
                        }
                        else
                        {
                            rebuildState = RebuildState.RequiredCannotRebuild;
                        }

                        break;
                    case RebuildState.NotRequired:
                    case RebuildState.ReBuilding:
                    case RebuildState.ReBuildError:
                        rebuildState = mapping.RebuildState;
                        break;
                    default:
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Unknown RebuildState {mapping.RebuildState}");
                        throw new NotSupportedException($"Unknown RebuildState {mapping.RebuildState}");
                }
            }

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.CheckRealmRebuildStatusResponse,
                MessagePayload = new CheckRealmRebuildStatusReceive
                {
                    RebuildState = rebuildState,
                    RequestCheckGuid = checkRealmRebuildStatusSend.RequestCheckGuid
                }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
        }

        /// <summary>
        /// Saves the realm, then frees its database and kill-list manager. The realms mapping file
        /// is locked exclusively first, waiting up to one minute, and then the mapping. The same
        /// locker is passed to SaveRealmData, which does not lock the file again. Only a successful
        /// save allows disposal, so unsaved changes are not dropped. Errors come back as an error
        /// code.
        /// </summary>
        private void UnloadHashDbReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            var errorMsg = "";
            try
            {
                var unloadRequest = (UnloadHashDbTransmission)messageTransmission;

                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Starting unload {state.RealmIdGuid}");
                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Getting RealmMapping Lock: {state.RealmIdGuid}");

                using (var fileLocker = new FileLocker(providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath,
                    true, FileLockerPathProviderSimple.Instance, logProvider))
                {
                    fileLocker.Lock(FileAccess.ReadWrite, FileShare.None, TimeSpan.FromMinutes(1));
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "File lock acquired");
                    lock (mapping)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Realm mapping acquired");
                        if (SaveRealmData(mapping, fileLocker))
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Disposing Hash DB {state.RealmIdGuid} after saving");
                            lock (HashDbDictionary)
                            {
                                DisposeHashDbAndKillListManager(mapping);
                                GC.Collect();
                                // GC.Collect runs after disposal. GetFreeMemory is called only for
                                // its log line; its result is not used.
                                GetFreeMemory();
                            }
                        }
                        else
                        {
                            // The error text is the code, the separator |^|, and then the realm
                            // GUID.
                            throw new Exception($"ALTERR_DEDUPTCPSERVER_108|^|{state.RealmIdGuid.ToString()}");
                        }
                    }
                }

            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "An error has occurred while unloading hashdb", e);
                errorMsg = "ALTERR_DEDUPTCPSERVER_111";
            }

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.UnloadHashDbResponse,
                MessagePayload = new UnloadHashDbResponse { ErrorMessage = errorMsg }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Finished unload {state.RealmIdGuid}");
        }

        private void SaveDataReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            string errorMsg = "";
            try
            {
                var saveRequest = (SaveDbTransmission) messageTransmission;
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Starting save {state.RealmIdGuid}");
                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Getting RealmMapping Lock: {state.RealmIdGuid}");

                // SaveRealmData logs and swallows its own failures and returns false. The false
                // result is turned into an exception here so it reaches the shared error reply.
                if (!SaveRealmData(mapping))
                {
                    throw new Exception($"ALTERR_DEDUPTCPSERVER_114|^|{state.RealmIdGuid.ToString()}");
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "An error has occurred while saving hashdb", e);
                errorMsg = "ALTERR_DEDUPTCPSERVER_115";
            }

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.SaveDataResponse,
                MessagePayload = new SaveDbResponse() { ErrorMessage = errorMsg }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Finished save {state.RealmIdGuid}");
        }

        /// <summary>
        /// Marks the realm Required (only from NotRequired), drops the kill-list entries for RdfId,
        /// then saves. Because the realm now needs a rebuild, SafeSaveHashDb empties the database
        /// before writing it, so the save writes an empty database.
        /// </summary>
        private void ClearRealmDataReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            var errorMsg = "";

            try
            {
                var rdfId = ((ClearRealmDataTransmission) messageTransmission).RdfId;

                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Starting to set realm to rebuild state: {state.RealmIdGuid}");
                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Getting RealmMapping Lock: {state.RealmIdGuid}");

                lock (mapping)
                {
                    Rebuild(mapping);
                    mapping.DedupServiceKillListManager.RemoveBlocksForRdf(rdfId);
                }
                
                if (!SaveRealmData(mapping))
                {
                    throw new Exception($"ALTERR_DEDUPTCPSERVER_116|^|{state.RealmIdGuid.ToString()}");
                }

            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "An error has occurred while saving hashdb", e);

                errorMsg = "ALTERR_DEDUPTCPSERVER_117";
            }

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.ClearRealmDataResponse,
                MessagePayload = new ClearRealmDataResponse() { ErrorMessage = errorMsg }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Finished save {state.RealmIdGuid}");
        }

        /// <summary>
        /// Answers with an empty Pong. The cast only checks the payload type; a wrong type throws
        /// on the writer thread and closes the connection.
        /// </summary>
        private void PingReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            var ping = (PingTransmission) messageTransmission;

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.Pong,
                MessagePayload = new PongTransmission
                {
                }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
        }

        /// <summary>
        /// Returns the current and previous start sequence numbers for a cluster and VM.
        /// </summary>
        private void GetSequenceNumberReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            var errorMsg = "";
            SequenceNoDetails sequenceNo = null;

            try
            {
                var seqRequest = (GetSequenceNoTransmission)messageTransmission;

                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Starting get sequence number: {state.RealmIdGuid}");
                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Getting RealmMapping Lock: {state.RealmIdGuid}");

                sequenceNo = mapping.DedupServiceKillListManager.GetSequenceNumbers(seqRequest.ClusterId,
                    seqRequest.VmId);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "An error has occurred while getting sequence no", e);

                errorMsg = "ALTERR_DEDUPTCPSERVER_120";
            }

            // Both failure cases land in the else branch: the manager threw, or it returned null.
            // That branch sends its own error code, so the code set in the catch does not reach
            // the client.
            if (sequenceNo != null)
            {
                var replyTransmission = new MessageTransmission
                {
                    MessageType = MessageType.GetSequenceNoResponse,
                    MessagePayload = new GetSequenceNoResponse
                    {
                        ErrorMessage = errorMsg,
                        CurrentSequenceNo =  sequenceNo.CurrentStartSequenceNo,
                        PreviousSequenceNo =  sequenceNo.PreviousStartSequenceNo
                    }
                };

                replyTransmission.Send(memoryStreamBinaryWriter);

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Finished get sequence no {state.RealmIdGuid} : CurrentSequenceNo {sequenceNo.CurrentStartSequenceNo} : PreviousSequenceNo {sequenceNo.PreviousStartSequenceNo}");
            }
            else
            {
                var replyTransmission = new MessageTransmission
                {
                    MessageType = MessageType.GetSequenceNoResponse,
                    MessagePayload = new GetSequenceNoResponse
                    {
                        ErrorMessage = "ALTERR_DEDUPTCPSERVER_130"
                    }
                };

                replyTransmission.Send(memoryStreamBinaryWriter);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Finished get sequence no {state.RealmIdGuid} with ERROR");
            }
        }

        /// <summary>
        /// CappingExceeded stays false when the check throws, so a client has to read ErrorMessage
        /// to tell an error from a real false answer.
        /// </summary>
        private void KillListSizeExceededReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            var errorMsg = "";
            bool cappingExceeded = false;
            try
            {
                var request = (KillListSizeExceededTransmission)messageTransmission;

                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Starting kill list size exceeded: {state.RealmIdGuid}");
                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Getting RealmMapping Lock: {state.RealmIdGuid}");

                cappingExceeded = mapping.DedupServiceKillListManager.KillListSizeExceeded();
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "An error has occurred while getting kill list size exceeded", e);

                errorMsg = "ALTERR_DEDUPTCPSERVER_128";
            }

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.KillListSizeExceededResponse,
                MessagePayload = new KillListSizeExceededResponse
                {
                    ErrorMessage = errorMsg,
                    CappingExceeded = cappingExceeded
                }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Finished kill list size exceeded {state.RealmIdGuid} : {cappingExceeded}");
        }

        /// <summary>
        /// Asks the realm's kill-list manager to save its data. Any failure, including a realm
        /// whose manager was released, becomes an error code in the reply.
        /// </summary>
        private void SaveKillListReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            var errorMsg = "";
            try
            {
                var seqRequest = (SaveKillListTransmission) messageTransmission;

                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Starting save kill list: {state.RealmIdGuid}");
                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Getting RealmMapping Lock: {state.RealmIdGuid}");

                mapping.DedupServiceKillListManager.SaveKillListData();
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "An error has occurred while saving kill list", e);

                errorMsg = "ALTERR_DEDUPTCPSERVER_131";
            }

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.SaveKillListResponse,
                MessagePayload = new SaveKillListResponse { ErrorMessage = errorMsg }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
        }

        /// <summary>
        /// Adds the client's blocks to the realm's kill list. If the manager was released, for
        /// example after an insufficient-memory handshake, the call fails here and the reply
        /// carries the error code.
        /// </summary>
        private void PutFullListReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            var errorMsg = "";

            try
            {
                var seqRequest = (PutFullListTransmission)messageTransmission;

                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
                mapping.DedupServiceKillListManager.AddToKillList(seqRequest.Blocks);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "An error has occurred while putting full list", e);

                errorMsg = "ALTERR_DEDUPTCPSERVER_121";
            }

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.PutFullListResponse,
                MessagePayload = new PutFullListResponse { ErrorMessage = errorMsg }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
        }

        /// <summary>
        /// Removes the given blocks from the realm's kill list. Failures become an error code in
        /// the reply rather than closing the connection.
        /// </summary>
        private void RemoveKillBlocksReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            var errorMsg = "";

            try
            {
                var seqRequest = (RemoveKillBlocksTransmission)messageTransmission;

                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
                mapping.DedupServiceKillListManager.RemoveBlocks(seqRequest.Blocks);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "An error has occurred while removing blocks", e);

                errorMsg = "ALTERR_DEDUPTCPSERVER_123";
            }

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.RemoveKillBlocksResponse,
                MessagePayload = new RemoveKillBlocksResponse { ErrorMessage = errorMsg }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
        }

        /// <summary>
        /// Answers one page of kill list blocks between the two sequence numbers. The client passes
        /// NextStartIndex back as the start index of its next request.
        /// </summary>
        private void GetBlocksReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            // On failure the reply still carries NextStartIndex 0 and an empty list, so the client
            // gets a well-formed empty page alongside the error code.
            var errorMsg = "";
            KillBlockCollection blocks = null;

            try
            {
                var seqRequest = (GetBlocksTransmission)messageTransmission;

                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
                blocks = mapping.DedupServiceKillListManager.GetBlocks(seqRequest.StartSequenceNo, seqRequest.MaxSequenceNo,
                    new KillBlockBatchDetails { StartIndex = seqRequest.StartIndex, BatchSize = seqRequest.BatchSize });
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "An error has occurred while getting blocks", e);

                errorMsg = "ALTERR_DEDUPTCPSERVER_122";
            }

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.GetBlocksResponse,
                MessagePayload = new GetBlocksResponse
                {
                    ErrorMessage = errorMsg,
                    NextStartIndex = blocks?.NextStartIndex ?? 0,
                    Blocks = blocks?.KillBlocks ?? new List<KillBlock>()
                }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
        }

        /// <summary>
        /// Runs one batch of the delete-and-move pass. The client feeds NextStartIndex and
        /// CalculatedSequenceNumber into its next request and stops after a batch that moved fewer
        /// blocks than it asked for.
        /// </summary>
        private void DeleteAndMoveKillBlocksReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            // All three values start at zero. A failed batch therefore reports no blocks moved,
            // index 0 and sequence 0 next to the error code.
            var errorMsg = "";
            long movedBlocks = 0;
            long nextStartIndex = 0;
            long calculatedSequenceNo = 0;

            try
            {
                var seqRequest = (DeleteAndMoveKillBlocksTransmission)messageTransmission;

                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Starting delete and move kill blocks: {state.RealmIdGuid}");
                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Getting RealmMapping Lock: {state.RealmIdGuid}");

                movedBlocks = mapping.DedupServiceKillListManager.DeleteAndMoveKillBlocks(
                    new KillBlockBatchDetails { StartIndex = seqRequest.StartIndex, BatchSize = seqRequest.BatchSize },
                    seqRequest.SequenceNo, out nextStartIndex, out calculatedSequenceNo);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "An error has occurred while deleting and moving kill blocks", e);

                errorMsg = "ALTERR_DEDUPTCPSERVER_124";
            }

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.DeleteAndMoveKillBlocksResponse,
                MessagePayload = new DeleteAndMoveKillBlocksResponse
                {
                    ErrorMessage = errorMsg,
                    NextStartIndex = nextStartIndex,
                    MovedBlocks = movedBlocks,
                    CalculatedSequenceNumber = calculatedSequenceNo
                }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Finished delete and move kill blocks {state.RealmIdGuid} : {movedBlocks}");
        }

        /// <summary>
        /// Stores a VM's sequence number in the realm's kill-list manager. Failures become an error
        /// code in the reply.
        /// </summary>
        private void UpdateVmSequenceNoReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            var errorMsg = "";

            try
            {
                var seqRequest = (UpdateVmSequenceNumberTransmission)messageTransmission;

                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
                mapping.DedupServiceKillListManager.UpdateVmSequenceNumber(seqRequest.ClusterId, seqRequest.VmId,
                    seqRequest.SequenceNo);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "An error has occurred while updating vm sequence no", e);

                errorMsg = "ALTERR_DEDUPTCPSERVER_125";
            }

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.UpdateVmSequenceNumberResponse,
                MessagePayload = new UpdateVmSequenceNumberResponse { ErrorMessage = errorMsg }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
        }

        /// <summary>
        /// Answers one page of the blocks to kill for a raw data file, paged like GetBlocksReply.
        /// </summary>
        private void GetBlocksToKillForRdfReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            // As in GetBlocksReply, a failure still sends index 0 and an empty list together with
            // the error code.
            var errorMsg = "";
            KillBlockCollection blocks = null;

            try
            {
                var seqRequest = (GetBlocksToKillForRdfTransmission)messageTransmission;

                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
                blocks = mapping.DedupServiceKillListManager.GetBlocksToKillForRdf(seqRequest.RdfId,
                    new KillBlockBatchDetails { StartIndex = seqRequest.StartIndex, BatchSize = seqRequest.BatchSize });
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "An error has occurred while getting blocks to kill for rdf", e);

                errorMsg = "ALTERR_DEDUPTCPSERVER_127";
            }

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.GetBlocksToKillForRdfResponse,
                MessagePayload = new GetBlocksToKillForRdfResponse
                {
                    ErrorMessage = errorMsg,
                    NextStartIndex = blocks?.NextStartIndex ?? 0,
                    Blocks = blocks?.KillBlocks ?? new List<KillBlock>()
                }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
        }

        /// <summary>
        /// Removes a VM's sequence number record for the given cluster. Failures become an error
        /// code in the reply.
        /// </summary>
        private void RemoveVmSequenceNoReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            var errorMsg = "";

            try
            {
                var seqRequest = (RemoveVmSequenceNumberTransmission)messageTransmission;

                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
                mapping.DedupServiceKillListManager.RemoveVmSequenceNumber(seqRequest.ClusterId, seqRequest.VmId);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "An error has occurred while removing vm sequence no", e);

                errorMsg = "ALTERR_DEDUPTCPSERVER_129";
            }

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.RemoveVmSequenceNoResponse,
                MessagePayload = new RemoveVmSequenceNumberResponse { ErrorMessage = errorMsg }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
        }

        private void GetActiveVmsReply(SocketState state, ITransmission messageTransmission, BinaryWriter memoryStreamBinaryWriter)
        {
            var errorMsg = "";

            // Starts as an empty list, so an error reply still carries a list.
            IList<LannotoTuple<string, string>> activeVMs = new List<LannotoTuple<string, string>>();

            try
            {
                var seqRequest = (GetActiveVmsTransmission)messageTransmission;

                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Starting get active Vms: {state.RealmIdGuid}");
                var mapping = GetRealmMappingThreadSafe(state.RealmIdGuid);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Getting RealmMapping Lock: {state.RealmIdGuid}");

                // ActiveSince from the request is passed straight to the manager as its filter.
                activeVMs = mapping.DedupServiceKillListManager.GetActiveVms(seqRequest.ActiveSince);

                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Got {activeVMs.Count} active Vms");
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "An error has occurred while getting active vms", e);

                errorMsg = "ALTERR_DEDUPTCPSERVER_126";
            }

            var replyTransmission = new MessageTransmission
            {
                MessageType = MessageType.GetActiveVmsResponse,
                MessagePayload = new GetActiveVmsResponse
                {
                    ErrorMessage = errorMsg,
                    ActiveVms = activeVMs
                }
            };

            replyTransmission.Send(memoryStreamBinaryWriter);
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Finished get get active Vms {state.RealmIdGuid}");
        }

        #endregion

        #region Saving Loading & Dispoing

        /// <summary>
        /// One file per realm: the GUID in its default hyphenated form plus .dat, inside
        /// checksumDbsPath.
        /// </summary>
        private string RealmChecksumDbPath(Guid realmGuid)
        {
            return Paths.Combine(checksumDbsPath, realmGuid + ".dat");
        }

        #endregion

        #region File Operations & Handling

        /// <summary>
        /// Replaces the file at path so that a complete copy always exists on disk. Leftovers from
        /// an interrupted save are rolled back first. Then the object is written to path.new, the
        /// previous path.old is deleted, path becomes path.old, and path.new becomes path. If the
        /// run stops after the .new write, the next RollbackFile deletes .new and path is
        /// untouched. If it stops after path was renamed, RollbackFile deletes .new and moves .old
        /// back to path.
        /// </summary>
        private void SaveFile<T>(T serializableObject, string path, Deadline deadline, FileLocker locker)
        {
            var rollbackPaths = RollbackFile(path, locker, deadline);
            var oldPath = rollbackPaths.Item1;
            var newPath = rollbackPaths.Item2;

            // The object is serialised to the side file first, and path is only touched once the
            // new content is fully written.
            jsonSerializer.SerializeToDiskSafe(serializableObject, path + ".new");

            if (FileOp.Exists(oldPath))
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Deleting: " + oldPath);
                FileOp.SafeDelete(oldPath, true);
            }

            if (FileOp.Exists(path))
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Renaming '{0}' to '{1}'",
                    new object[] { path, oldPath });
                // From here until the final move, path does not exist and path.old holds the last
                // complete copy.
                FileOp.SafeMove(path, oldPath);
            }

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Renaming '{0}' to '{1}'",
                new object[] { newPath, path });
            FileOp.SafeMove(newPath, path);
        }

        /// <summary>
        /// Returns the .old and .new sibling paths and, if an earlier SaveFile was cut off,
        /// restores the last complete file. Nothing needs doing when no .new exists and either no
        /// .old exists or path is present. Otherwise a leftover .new is deleted and, if path does
        /// not exist, .old is moved back to path.
        /// </summary>
        private LannotoTuple<string, string> RollbackFile(string path, FileLocker locker, Deadline deadline)
        {
            var folder = Paths.GetDirectoryName(path);
            var fileName = Paths.GetFileName(path);
            string oldPath = Paths.Combine(folder, $"{fileName}.old");
            string newPath = Paths.Combine(folder, $"{fileName}.new");

            var result = LannotoTuple.Create(oldPath, newPath);

            FileLocker writerLocker = null;
            try
            {
                if (!FileOp.Exists(newPath) && (!FileOp.Exists(oldPath) || FileOp.Exists(path)))
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Rollback not needed");
                    return result;
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Rolling back previous operation");
                // The condition is tested again after taking the writer lock, because another
                // process may have finished the rollback while this one waited.
                ObtainSingleWriterLock(locker, ref writerLocker, deadline);

                if (!FileOp.Exists(newPath) && (!FileOp.Exists(oldPath) || FileOp.Exists(path)))
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Rollback no longer needed");
                    return result;
                }

                if (FileOp.Exists(newPath))
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        "Deleting: " + newPath);
                    FileOp.SafeDelete(newPath);
                }

                if (FileOp.Exists(oldPath) && !FileOp.Exists(path))
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        "Restoring " + path + " from " + oldPath);
                    FileOp.SafeMove(oldPath, path);
                }

                return result;
            }
            finally
            {
                // Runs on every exit, the early returns included. Any extra writer lock is
                // released, and the caller's lock is taken again with the caller's deadline.
                writerLocker?.Unlock();

                locker.ReLock(deadline);
            }
        }

        /// <summary>
        /// Takes an exclusive lock only when the caller's current lock still lets others write.
        /// Every caller here locks with FileShare.None, so for those callers the branch is skipped
        /// and their own lock already excludes other writers.
        /// </summary>
        private void ObtainSingleWriterLock(FileLocker locker, ref FileLocker exclusiveLocker, Deadline deadline)
        {
            if (exclusiveLocker == null && locker.LastLockParams.FileShare != FileShare.None &&
                locker.LastLockParams.FileShare != FileShare.Read)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Obtaining single-write lock: " + locker.LockFilePath);

                exclusiveLocker = CreateFileLocker(locker.FilePath, locker.FileLockerPathProvider);
                locker.Unlock();
                exclusiveLocker.LockExclusive(deadline, FileAccess.ReadWrite);
            }
        }

        internal FileLocker CreateFileLocker(string filePath, IFileLockerPathProvider fileLockerPathProvider)
        {
            return new FileLocker(filePath, false, fileLockerPathProvider, logProvider);
        }

        #endregion

        #region Dedup Config Handling

        /// <summary>
        /// Loads the realm mappings under an exclusive file lock, after rolling back any
        /// interrupted save, and brings them to version 1.2.0.0. When no file exists, an empty
        /// instance is used and everything after it is skipped, including the config-restore check.
        /// Null lists are replaced by empty ones, so later code can iterate without null checks.
        /// </summary>
        private void SetupRealmsMappings()
        {
            using (var fileLocker =
                new FileLocker(providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath,
                    true, FileLockerPathProviderSimple.Instance, logProvider))
            {
                fileLocker.Lock(FileAccess.ReadWrite, FileShare.None, TimeSpan.FromMinutes(1));
                RollbackFile(providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath, fileLocker,
                    TimeSpan.FromMinutes(1));

                if (!FileOp.Exists(providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath))
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        "Realms Mapping file not found. Starting a new instance");

                    realmMappingsFile = GetNewRealmsMappingInstance();

                    return;
                }

                ReadRealmMappingsFile();

                if (realmMappingsFile.RealmMappings == null)
                {
                    realmMappingsFile.RealmMappings = new List<RealmMapping>();
                }

                realmMappingsFile.RealmMappings.ForEach(rm =>
                {
                    if (rm.RealmTokens == null)
                    {
                        rm.RealmTokens = new List<string>();
                    }
                });

                if (!realmMappingsFile.Version.Equals("1.2.0.0", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (realmMappingsFile.Version.Equals("1.0.0.0", StringComparison.CurrentCultureIgnoreCase))
                    {
                        using (logProvider.TraceRegion(this, MethodBase.GetCurrentMethod(), "Realms Mapping Upgrade"))
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                "Upgrading realm mappings from version: " + realmMappingsFile.Version);

                            // Create a copy before upgrading
                            FileOp.SafeCopy(providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath,
                                $"{providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath}_{realmMappingsFile.Version}");

                            // Every realm is marked Required before its dates are rewritten.
                            Rebuild();

                            // Make sure dedup db file last updates are less than Last access time so that a full scan is forced
                            foreach (var mapping in realmMappingsFile.RealmMappings)
                            {
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    "Upgrading realm : " + mapping.RealmGuid);
                                UpdateLastAccess(mapping);
                                // With its default argument, UpdateLastSaved also copies the saved
                                // time into LastAccessed, so both dates end up one day after
                                // DateTime.MinValue.
                                UpdateLastSaved(mapping, DateTime.MinValue.AddDays(1));
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    "Upgraded realm : " + mapping.RealmGuid);
                            }

                            realmMappingsFile.Version = "1.2.0.0";
                        }
                    }

                    if (realmMappingsFile.Version.Equals("1.1.0.0", StringComparison.CurrentCultureIgnoreCase))
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            "Upgrading realm mappings from version: " + realmMappingsFile.Version);

                        // Create a copy before upgrading
                        FileOp.SafeCopy(providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath,
                            $"{providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath}_{realmMappingsFile.Version}");

                        foreach (var mapping in realmMappingsFile.RealmMappings)
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                "Upgrading realm : " + mapping.RealmGuid);
                            // Each realm's kill-list store is initialised as new and released
                            // straight away. The manager is created again when the realm is next
                            // used.
                            SetupKillListManagerForRealm(mapping, true);
                            DestoreKillListManagerForRealm(mapping);
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                "Upgraded realm : " + mapping.RealmGuid);
                        }

                        // Called for its side effect: it deletes any config-restore marker, so the
                        // restore recovery below does not also run after this upgrade.
                        ConfigRestoreMarkerAvailable();

                        realmMappingsFile.Version = "1.2.0.0";
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            "Finished upgrading realm mappings to version: " + realmMappingsFile.Version);
                    }
                }

                // Very high risk of corruption therefore perform the following only if a config restore has taken place
                if (ConfigRestoreMarkerAvailable())
                {
                    // The marker check deletes the marker, so this recovery runs at most once per
                    // marker. It marks every realm Required and recreates each realm's kill-list
                    // store from scratch.
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Recover from config restore");
                    Rebuild();
                    foreach (var mapping in realmMappingsFile.RealmMappings)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            "Re-creating kill list db : " + mapping.RealmGuid);
                        SetupKillListManagerForRealm(mapping, true);
                        DestoreKillListManagerForRealm(mapping);
                    }

                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Config restore recover complete");
                }
            }
        }

        /// <summary>
        /// Tries the main file, then path.old, then falls back to an empty instance. Mappings read
        /// from .old come from the save before the last one, so every realm loaded from it is
        /// marked Required.
        /// </summary>
        private void ReadRealmMappingsFile()
        {
            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Trying to load: " + providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath);
                realmMappingsFile = jsonSerializer.DeserializeFromDiskSafe<MappingDetails>(providerFactory.ProfileFolderProvider
                    .DedupServiceRealmsMappingPath);
                LogRealmMappings();
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Using: " + providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath);
                return;
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Failed to read realm mappings from " + providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath, e);
            }

            var oldFilePath = $"{providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath}.old";
            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Trying to load: " + oldFilePath);
                realmMappingsFile = jsonSerializer.DeserializeFromDiskSafe<MappingDetails>(oldFilePath);
                LogRealmMappings();
                using (logProvider.TraceRegion(this, MethodBase.GetCurrentMethod(),
                    "Setting all realms as rebuild required as these were loaded from old file"))
                {
                    Rebuild();
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Using: " + oldFilePath);
                return;
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Failed to read realm mappings from " + oldFilePath, e);
            }

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Unable to load realm mappings from files, using a new instance");
            realmMappingsFile = GetNewRealmsMappingInstance();
        }

        private MappingDetails GetNewRealmsMappingInstance()
        {
            return new MappingDetails
            {
                Version = "1.2.0.0",
                RealmMappings = new List<RealmMapping>()
            };
        }

        /// <summary>
        /// Writes the whole loaded mappings object to the trace inside a named region.
        /// </summary>
        private void LogRealmMappings()
        {
            using (logProvider.TraceRegion(this, MethodBase.GetCurrentMethod(), "Loaded RealmMappingDetails"))
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), realmMappingsFile,
                    "Initialised RealmMappings Details:");
            }
        }

        /// <summary>
        /// Decides at startup which realms need a rebuild. A realm already Required is left alone.
        /// Otherwise it is marked when any failure marker file exists, or when its checksum
        /// database file does not exist. It is also marked when LastAccessed is later than
        /// LastSaveTime and the overrides do not turn the date check off. Rebuild only moves realms
        /// out of NotRequired, so realms in ReBuilding or ReBuildError keep their state.
        /// </summary>
        private void SetupRebuildStatus()
        {
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Checking Rebuild status for all realms");
            lock (realmMappingsFile)
            {
                if (realmMappingsFile != null)
                {
                    // The previous file didn't save properly, therefore set everything to rebuild
                    var requiresRebuild =
                        FolderSearch.GetFilePattern(providerFactory.ProfileFolderProvider.DedupServiceFolderParent,
                            "*.details_mappings.dat").Any();

                    // Marker files matching *.details_mappings.dat are written by
                    // EnsureFailedRealmMappingFileExists when saving the mappings file fails.
                    foreach (var realmMapping in realmMappingsFile.RealmMappings)
                    {
                        if (realmMapping.RebuildState == RebuildState.Required)
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Realm {realmMapping.RealmGuid} already requires rebuild");
                            continue;
                        }

                        if (requiresRebuild)
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Rebuild for Realm {realmMapping.RealmGuid} :: Realms Mapping Failed to be saved");
                            Rebuild(realmMapping);
                            continue;
                        }

                        var hashDbPath = RealmChecksumDbPath(realmMapping.RealmGuid);
                        if (!FileOp.Exists(hashDbPath))
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Rebuild for Realm {realmMapping.RealmGuid} :: Hash db file missing");
                            Rebuild(realmMapping);
                            continue;
                        }

                        // A realm touched at 10:05 whose last save was at 10:00 has changes that
                        // were never written, so it is marked for rebuild.
                        if (realmMapping.LastAccessed > realmMapping.LastSaveTime)
                        {
                            if (serviceOverrides == null || serviceOverrides.RebuildRequiredDatesCheck)
                            {
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    $"Rebuild for Realm {realmMapping.RealmGuid} :: Hash db not saved");
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    $"Rebuild for Realm {realmMapping.RealmGuid} :: LastAccessed: {realmMapping.LastAccessed}");
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    $"Rebuild for Realm {realmMapping.RealmGuid} :: LastSaved: {realmMapping.LastSaveTime}");
                                Rebuild(realmMapping);
                                continue;
                            }
                        }
                    }

                    if (requiresRebuild)
                    {
                        // Now that all realm mappings are in rebuild state, cleanup the failed files
                        RemoveFailedRealmMappingFiles();
                    }
                }
            }

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Checking Rebuild status for all realms complete");
        }

        /// <summary>
        /// Loads the service id and addresses under an exclusive lock on the connection details
        /// file, after rolling back any interrupted save. When no file exists, a new instance is
        /// built that may generate a new GUID. When a file exists, reading falls back to .old and
        /// finally to an instance that must reuse an existing GUID marker.
        /// </summary>
        private void SetupDedupServiceDetails()
        {
            using (var fileLocker =
                new FileLocker(providerFactory.ProfileFolderProvider.DedupServiceConnectionDetailsPath,
                    true, FileLockerPathProviderSimple.Instance, logProvider))
            {
                fileLocker.Lock(FileAccess.ReadWrite, FileShare.None, TimeSpan.FromMinutes(1));
                RollbackFile(providerFactory.ProfileFolderProvider.DedupServiceConnectionDetailsPath, fileLocker,
                    TimeSpan.FromMinutes(1));

                if (!FileOp.Exists(providerFactory.ProfileFolderProvider.DedupServiceConnectionDetailsPath))
                {
                    configDetails = GetNewDedupServiceDetailsInstance();
                }
                else
                {
                    configDetails = ReadDedupServiceDetailsFromFile();
                }
            }
        }

        /// <summary>
        /// Each successful read also makes sure the GUID marker file for the loaded id exists. If
        /// neither file can be read, canGenerateNewGuid is false, so the id must come from an
        /// existing marker file or the call throws. A service that already had details never
        /// quietly takes a new identity.
        /// </summary>
        public ConfigDetails ReadDedupServiceDetailsFromFile()
        {
            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Trying to get dedup service details from " + providerFactory.ProfileFolderProvider
                        .DedupServiceConnectionDetailsPath);
                var configDetails = jsonSerializer.DeserializeFromDiskSafe<ConfigDetails>(providerFactory
                    .ProfileFolderProvider.DedupServiceConnectionDetailsPath);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Using dedup service details from " + providerFactory.ProfileFolderProvider
                        .DedupServiceConnectionDetailsPath);
                EnsureGuidFileExists(configDetails.Id);
                return configDetails;
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Unable to get dedup service details from " + providerFactory.ProfileFolderProvider
                        .DedupServiceConnectionDetailsPath, e);
            }

            var oldFilePath = $"{providerFactory.ProfileFolderProvider.DedupServiceConnectionDetailsPath}.old";
            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Trying to get dedup service details from " + oldFilePath);
                var configDetails = jsonSerializer.DeserializeFromDiskSafe<ConfigDetails>(oldFilePath);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Using dedup service details from " + oldFilePath);
                EnsureGuidFileExists(configDetails.Id);
                return configDetails;
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Unable to get dedup service details from " + oldFilePath, e);
            }

            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                "Unable to get dedup service details from files, starting a new instance");
            return GetNewDedupServiceDetailsInstance(false);
        }

        /// <summary>
        /// Builds details from the machine's usable IPv4 addresses joined with |, so two addresses
        /// a and b are stored as a|b. SaveConnectionDetails compares against this same joined form.
        /// When no usable address exists it throws. AutoRenewDisabled starts false, so addresses
        /// are refreshed on each save.
        /// </summary>
        private ConfigDetails GetNewDedupServiceDetailsInstance(bool canGenerateNewGuid = true)
        {
            var foundIpsV4 = NetworkingUtilities.GetLocalIpV4Addresses(true).ToArray();
            LogNetworkCards(foundIpsV4);

            if (!foundIpsV4.Any())
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "No usable IPv4 address found");
                throw new Exception("ALTERR_DEDUPTCPSERVER_109");
            }

            return new ConfigDetails()
            {
                Id = GetDedupServiceGuid(canGenerateNewGuid),
                Address = String.Join("|", foundIpsV4),
                Port = 35114,
                AutoRenewDisabled = false
            };
        }

        /// <summary>
        /// The service id lives in the name of a marker file in the service folder: the text before
        /// the first dot of the first *.details_dedup.dat file returned. For example, a file named
        /// abc.details_dedup.dat gives abc. With no such file, a new GUID is generated and its
        /// marker written, unless generation is disallowed, in which case it throws.
        /// </summary>
        private string GetDedupServiceGuid(bool canGenerateNewGuid)
        {
            string folder = providerFactory.ProfileFolderProvider.DedupServiceFolderParent;

            var files = Directory.GetFiles(folder, "*.details_dedup.dat");

            var foundGuidFile = files.FirstOrDefault();
            if (foundGuidFile == null && !canGenerateNewGuid)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "No GUID file found in: " + folder);
                throw new Exception("ALTERR_DEDUPTCPSERVER_110");
            }

            if (foundGuidFile == null)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Generating new GUID");
                var newGuid = Guid.NewGuid().ToString();
                EnsureGuidFileExists(newGuid);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "New GUID: " + newGuid);
                return newGuid;
            }

            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                "Reading GUID from file: " + foundGuidFile);
            var fileName = Paths.GetFileName(foundGuidFile);
            // Everything before the first dot is taken, so an id must not contain a dot itself.
            var guid = fileName.Substring(0, fileName.IndexOf(".", StringComparison.InvariantCultureIgnoreCase));
            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                "Found GUID: " + guid);
            return guid;
        }

        /// <summary>
        /// Writes an empty marker file named after the id. Only its name carries information, and
        /// GetDedupServiceGuid reads that name back.
        /// </summary>
        private void EnsureGuidFileExists(string guid)
        {
            string folder = providerFactory.ProfileFolderProvider.DedupServiceFolderParent;
            string guidFile = Paths.CombineMultiple(folder, guid + ".details_dedup.dat");
            if (FileOp.Exists(guidFile))
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "GUID File already exists: " + guidFile);
                return;
            }

            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                "Saving GUID File: " + guidFile);
            Lannoto.Base.IO.TextWriter.WriteAllText(guidFile, string.Empty);
        }

        /// <summary>
        /// When no usable IPv4 address exists, every address resolved for the host name is logged
        /// with its family instead.
        /// </summary>
        private void LogNetworkCards(string[] foundIpsV4)
        {
            if (foundIpsV4.Any())
            {
                using (logProvider.TraceRegion(this, MethodBase.GetCurrentMethod(), $"Listing found [{foundIpsV4.Count()}] IPv4 addresses"))
                {
                    foreach (var foundAddress in foundIpsV4)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), foundAddress ?? "");
                    }
                }
            }
            else
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Found 0 Usable IPv4 Addresses");

                using (logProvider.TraceRegion(this, MethodBase.GetCurrentMethod(), "Listing all IP addresses"))
                {
                    foreach (var ip in Dns.GetHostAddresses(Dns.GetHostName()))
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"IP: {ip} FAMILY: {ip.AddressFamily}");
                    }
                }
            }
        }

        /// <summary>
        /// A non-empty temp-folder override wins, with the checksum folder name appended to it.
        /// Otherwise the profile's own checksum folder is used.
        /// </summary>
        private void SetupChecksumDbsPath()
        {
            if (!String.IsNullOrEmpty(providerFactory.ProfileFolderProvider.DedupServiceTempFolderOverride))
            {
                checksumDbsPath = Paths.Combine(providerFactory.ProfileFolderProvider.DedupServiceTempFolderOverride,
                    FileAndFolderNames.ProfileFolderDedupFolderDedupServiceChecksumDbFolder);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Override checksum DBs path set to " + checksumDbsPath);
                return;
            }

            checksumDbsPath = providerFactory.ProfileFolderProvider.DedupServiceChecksumDbFolder;
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Checksum DBs path set to " + checksumDbsPath);
        }

        /// <summary>
        /// serviceOverrides stays null when DeSerialize returns null, and every consumer then falls
        /// back to its default.
        /// </summary>
        private void SetupOverRides()
        {
            var overrideFolder =
                Paths.Combine(providerFactory.ProfileFolderProvider.DedupServiceFolderParent, FileAndFolderNames.OverrideFolder);

            var overrideFile = Paths.Combine(overrideFolder, "DedupOverride.txt");

            serviceOverrides = DedupServiceOverrides.DeSerialize(overrideFile);

            if (serviceOverrides != null)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), serviceOverrides, "Dedup Service Overrides");
            }
        }

        /// <summary>
        /// This is not a pure query: finding the marker deletes it, so only the first call after a
        /// restore returns true.
        /// </summary>
        private bool ConfigRestoreMarkerAvailable()
        {
            string folder = providerFactory.ProfileFolderProvider.DedupServiceFolderParent;
            string markerFile = Paths.CombineMultiple(folder, FileAndFolderNames.ConfigRestoreMarker);

            if (FileOp.Exists(markerFile))
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Config restore marker found: " + markerFile);
                FileOp.SafeDeleteEx(markerFile);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Config restore marker deleted");
                return true;
            }

            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                "Config restore marker not found: " + markerFile);
            return false;
        }

        #endregion

        /// <summary>
        /// Makes sure the realm has a loaded HashDB and returns true when the realm must be
        /// rebuilt. The whole method runs under the dictionary lock, and an already loaded database
        /// returns false at once. Otherwise a database sized by GetMaxMemory is created; a negative
        /// size throws InsufficientMemoryException to the caller. The mapping dates are then
        /// checked, and the realm file is loaded and its checksum compared with dbchecksum. Load
        /// failures and mismatches do not throw: the result is true.
        /// </summary>
        private bool InitialiseHashDbIfNeeded(Guid realmGuid, bool newRealm = false, byte[] dbchecksum = null)
        {
            var rebuildRequired = false;

            lock (HashDbDictionary)
            {
                try
                {
                    HashDB db;
                    if (!HashDbDictionary.TryGetValue(realmGuid, out db))
                    {
                        try
                        {
                            var maxMemory = GetMaxMemory();

                            if (maxMemory < 0)
                            {
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    "Insufficient Memory to initialise HashDB: " +
                                    maxMemory);
                                throw new InsufficientMemoryException();
                            }

                            db = new HashDB(logProvider, maxMemory, errorDetectionEnabled);
                        }
                        catch (InsufficientMemoryException e)
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                "Failed to initialise HashDB due to insufficient memory", e);
                            throw;
                        }

                        try
                        {
                            // A realm that claims a valid checksum while its dates show changes
                            // after the last save only sets the result; loading still continues.
                            CheckMappingDatesBeforeLoading(realmGuid);
                        }
                        catch (Exception e)
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Hash DB {realmGuid} mapping dates invalid. Rebuild Required.", e);
                            rebuildRequired = true;
                        }

                        var dbPath = RealmChecksumDbPath(realmGuid);
                        if (FileOp.Exists(dbPath))
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Loading {realmGuid} hash db");

                            // A database file with no mappings file is deleted rather than loaded.
                            if (!FileOp.Exists(providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath))
                            {
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    $"Checksum DB found but realms mapping not found - Deleting checksum db");
                                FileOp.SafeDelete(dbPath);
                            }
                            else
                            {
                                try
                                {
                                    var checksum = db.ReadFromFile(dbPath, CompressionAlgorithm.SharpZipLib);

                                    // The checksum computed while reading must equal the one the
                                    // mapping stored at its last save. A difference means the file
                                    // is not the one the mapping describes, so the content is
                                    // discarded and the database reset.
                                    if (!ByteArrayEqualityComparer.Instance.Equals(checksum, dbchecksum))
                                    {
                                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                            $"Hash db / Realm mapping checksum mismatch {realmGuid}");
                                        db.Reset();
                                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                            $"Hash DB reset {realmGuid}");
                                        throw new Exception("ALTERR_DEDUPTCPSERVER_105");
                                    }
                                }
                                catch (Exception e)
                                {
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                        $"Hash DB {realmGuid} initialization failed. Rebuild Required.", e);
                                    rebuildRequired = true;
                                }

                                // Registered even after a failed load, in its reset state, so the
                                // realm can take blocks during its rebuild.
                                HashDbDictionary.Add(realmGuid, db);

                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    $"Loaded {realmGuid} hash db");
                            }
                        }
                        else
                        {
                            // For a new realm an empty database is written straight away, so
                            // SetupRebuildStatus finds a file on the next start.
                            if (newRealm)
                            {
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    $"Hash DB {realmGuid} does not exist. New Realm. Saving Hash Db");
                                SaveHashDb(realmGuid, db);
                            }
                            else
                            {
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    $"Hash DB {realmGuid} does not exist. Rebuild Required.");
                                rebuildRequired = true;
                            }

                            HashDbDictionary.Add(realmGuid, db);
                        }
                    }
                    else
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Hash DB already initialised {realmGuid}");
                    }

                    return rebuildRequired;
                }
                catch (Exception e)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to initialise Hash DBs", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Frees a realm's memory: first the kill-list manager, then the hash database, then its
        /// dictionary entry. A realm with no loaded database is logged and left alone, even if it
        /// still has a kill-list manager.
        /// </summary>
        private void DisposeHashDbAndKillListManager(RealmMapping mapping)
        {
            lock (mapping)
            {
                lock (HashDbDictionary)
                {
                    HashDB hashDb = null;

                    if (HashDbDictionary.TryGetValue(mapping.RealmGuid, out hashDb))
                    {
                        DestoreKillListManagerForRealm(mapping);
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Kill list manager Disposed {mapping.RealmGuid}");

                        hashDb?.Dispose();

                        // ReSharper disable once InconsistentlySynchronizedField - This is a thread safe method
                        HashDbDictionary.Remove(mapping.RealmGuid);

                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Hash DB Disposed {mapping.RealmGuid}");
                    }
                    else
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Hash DB already disposed {mapping.RealmGuid}");
                    }
                } 
            }
        }

        /// <summary>
        /// Saves one realm. A realm that needs a rebuild has its database emptied first, so stale
        /// contents are not written as valid. Kill-list transactions are committed before the hash
        /// file is written, and reopened unless the service is closing. IsRebuildRequired also
        /// stamps LastAccessed.
        /// </summary>
        private byte[] SafeSaveHashDb(RealmMapping mapping, HashDB hashDb, bool serviceClosing)
        {
            if (IsRebuildRequired(mapping))
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Rebuild {mapping.RealmGuid} is required. Resetting HashDb");
                ResetHashDb(mapping, hashDb);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Rebuild {mapping.RealmGuid} is required. HashDb Reset");
            }

            SaveKillListManagerForRealm(mapping, !serviceClosing);

            return SaveHashDb(mapping.RealmGuid, hashDb);
        }

        /// <summary>
        /// Writes the database to &lt;path&gt;.new and renames it over the realm file; any existing
        /// realm file and leftover .new are deleted first. If the process stops between that delete
        /// and the final move, no realm file exists, and SetupRebuildStatus marks the realm
        /// Required on the next start. The returned checksum is what UpdateRealmChecksum stores and
        /// what InitialiseHashDbIfNeeded compares on a later load.
        /// </summary>
        private byte[] SaveHashDb(Guid realmGuid, HashDB hashDb)
        {
            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                $"Saving Checksum {realmGuid}");
            var dbPath = RealmChecksumDbPath(realmGuid);

            if (FileOp.Exists(dbPath))
            {
                FileOp.SafeDelete(dbPath);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Deleted  " + dbPath);
            }
            if (FileOp.Exists(dbPath + ".new"))
            {
                FileOp.SafeDelete(dbPath + ".new");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Deleted stale " + dbPath + ".new");
            }

            FolderOp.Create(Paths.GetDirectoryName(dbPath));
            var checksum = hashDb.WriteToFile(dbPath + ".new", CompressionAlgorithm.SharpZipLib);
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Checksum DB Saved to " + dbPath + ".new");
            FileOp.SafeMove(dbPath + ".new", dbPath);

            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                $"Checksum DB Saved {realmGuid}");

            return checksum;
        }

        /// <summary>
        /// Chooses the memory budget for a new HashDB, in bytes. An override, when set, is used as
        /// is. Otherwise the budget is derived from GetFreeMemory and from the memory that loaded
        /// databases have reserved but not used.
        /// </summary>
        private long GetMaxMemory()
        {
            if (serviceOverrides != null && serviceOverrides.MaxMemory > 0)
            {
                // The override is in MiB of 1048576 bytes each, so 100 gives 104,857,600 bytes.
                var capMemoryBytes = serviceOverrides.MaxMemory * 1048576;
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "MaxMemory override set to: " + capMemoryBytes);
                return capMemoryBytes;
            }

            var actualFreeMemory = GetFreeMemory();
            var committedMemoryNotUsed = GetCommittedNotUsedMemory();

            // Below 32 MiB free with less than 256 MiB reserved but unused, the result is -1,
            // which InitialiseHashDbIfNeeded turns into InsufficientMemoryException. A failed
            // free-memory read of -1 also lands here unless enough memory is reserved. At exactly
            // 256 MiB reserved, neither this branch nor the last one applies, so the small free
            // figure is kept.
            if (actualFreeMemory < 32 * 1024 * 1024 && committedMemoryNotUsed < 256 * 1024 * 1024)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Actual free is {actualFreeMemory} and committed not used is {committedMemoryNotUsed}. Not enough memory available");
                actualFreeMemory = -1;
            }
            else if (actualFreeMemory >= 512 * 1024 * 1024)
            {
                // From 512 MiB free upward the budget is 20 percent, clamped between 512 MiB and 2
                // GiB. For example, 4 GiB free gives 858,993,459 bytes. 1 GiB free gives
                // 214,748,364, which is raised to 536,870,912. 20 GiB free gives 4 GiB, which is
                // cut to 2,147,483,648.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"There is enough free memory to use memory percentage assignment");
                actualFreeMemory = (long) (actualFreeMemory * 0.20);
                if (actualFreeMemory < 512 * 1024 * 1024)
                {
                    actualFreeMemory = 512 * 1024 * 1024;
                }

                // The (long) cast keeps the 2 GiB value out of int arithmetic, where 2 * 1024 *
                // 1024 * 1024 would overflow.
                if (actualFreeMemory > 2 * 1024 * 1024 * (long) 1024)
                {
                    actualFreeMemory = 2 * 1024 * 1024 * (long) 1024;
                }
            }
            else if (actualFreeMemory < 32 * 1024 * 1024 && committedMemoryNotUsed > 256 * 1024 * 1024)
            {
                // Little free memory but more than 256 MiB reserved by loaded databases still
                // allows a minimal budget of 32 MiB. Free values between 32 MiB and 512 MiB skip
                // every branch and are used unchanged.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"There is not enough free actual memory but there is {committedMemoryNotUsed} which is committed not used");
                actualFreeMemory = 32 * 1024 * 1024;
            }

            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                "MaxMemory set to: " + actualFreeMemory);
            return actualFreeMemory;
        }

        /// <summary>
        /// Returns physical free memory minus what loaded databases have reserved but not used,
        /// never below zero; -1 means the figure could not be read. FreePhysicalMemory is in
        /// kilobytes, so 2,000,000 becomes 2,048,000,000 bytes. With 500,000,000 bytes reserved,
        /// the result is 1,548,000,000.
        /// </summary>
        private long GetFreeMemory()
        {
            long actualFreeMemory = -1;
            try
            {
                var query = new ManagementObjectSearcher("SELECT * FROM CIM_OperatingSystem");
                // If the query returns several rows, the last row's value is kept.
                foreach (ManagementObject result in query.Get())
                {
                    actualFreeMemory = long.Parse(result["FreePhysicalMemory"].ToString());
                }

                // Zero is treated as a failed read rather than as no free memory.
                if (actualFreeMemory == 0)
                {
                    return -1;
                }

                // Convert from Kilobytes to bytes
                var freeMemory = actualFreeMemory * 1024;
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Free Memory: {freeMemory}");

                var committedNotUsedMemory = GetCommittedNotUsedMemory();

                var actualFree = freeMemory - committedNotUsedMemory;

                var actualFreeMinimum = actualFree > 0 ? actualFree : 0;

                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Actual Free: {actualFreeMinimum}");

                return actualFreeMinimum;
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Cannot get free memory", e);
                return -1;
            }
        }

        /// <summary>
        /// Sums, over the loaded databases, MaximumMemory minus MemoryUsage, counting negative gaps
        /// as zero. For example, a database allowed 512 MiB and using 100 MiB adds 412 MiB. The
        /// dictionary is copied first so the sum iterates a snapshot, and any error gives -1.
        /// </summary>
        private long GetCommittedNotUsedMemory()
        {
            try
            {
                var dbDictClone = new Dictionary<Guid, HashDB>(HashDbDictionary);

                var committedMemoryNotUsed = dbDictClone.Sum(x =>
                {
                    var committedNotUsed = x.Value.MaximumMemory - x.Value.MemoryUsage;

                    return committedNotUsed <= 0 ? 0 : committedNotUsed;
                });

                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Commited not used: {committedMemoryNotUsed}");
                return committedMemoryNotUsed;
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Cannot get committed not used", e);
                return -1;
            }
        }

        /// <summary>
        /// Same search as GetRealmMappingThreadSafe, but without the list lock.
        /// CheckMappingDatesBeforeLoading uses it while running under the dictionary lock.
        /// </summary>
        private RealmMapping GetRealmMapping(Guid realmGuid, bool throwIfNotFound = false)
        {
            var mapping = realmMappingsFile.RealmMappings.FirstOrDefault(rm => rm.RealmGuid.Equals(realmGuid));

            if (mapping == null && throwIfNotFound)
            {
                throw new KeyNotFoundException($"ALTERR_DEDUPTCPSERVER_106|^|{realmGuid.ToString()}");
            }

            return mapping;
        }

        /// <summary>
        /// Linear search of the mappings list under its lock. An unknown realm gives null, or
        /// KeyNotFoundException when throwIfNotFound is set.
        /// </summary>
        private RealmMapping GetRealmMappingThreadSafe(Guid realmGuid, bool throwIfNotFound = false)
        {
            lock (realmMappingsFile)
            {
                var mapping = realmMappingsFile.RealmMappings.FirstOrDefault(rm => rm.RealmGuid.Equals(realmGuid));

                if (mapping == null && throwIfNotFound)
                {
                    throw new KeyNotFoundException($"ALTERR_DEDUPTCPSERVER_106|^|{realmGuid.ToString()}");
                }

                return mapping;
            }
        }

        /// <summary>
        /// Returns the loaded database for a realm, or null when it is not loaded. With
        /// throwIfNotFound set, an unloaded realm throws KeyNotFoundException instead.
        /// </summary>
        private HashDB GetHashDb(Guid realmGuid, bool throwIfNotFound = false)
        {
            lock (HashDbDictionary)
            {
                HashDB db = null;

                if (HashDbDictionary.TryGetValue(realmGuid, out db))
                {
                    return db;
                }

                if (throwIfNotFound)
                {
                    throw new KeyNotFoundException($"ALTERR_DEDUPTCPSERVER_107|^|{realmGuid.ToString()}");
                }

                return null;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when the realm has no mapping.
        /// </summary>
        private void UpdateRealmChecksum(Guid realmGuid, byte[] checksum)
        {
            var mapping = GetRealmMappingThreadSafe(realmGuid, true);
            UpdateRealmChecksum(mapping, checksum);
        }

        /// <summary>
        /// Records the result of a save. A real checksum sets LastSaveTime and LastAccessed both to
        /// now, so the realm counts as saved. A null or empty checksum, used after a failed save or
        /// a reset, sets LastSaveTime to DateTime.MinValue.ToUniversalTime() and leaves
        /// LastAccessed as it is. Any access time then counts as later, so the timer sees the realm
        /// as changed, and its next load fails the checksum comparison.
        /// </summary>
        private void UpdateRealmChecksum(RealmMapping mapping, byte[] checksum)
        {
            lock (mapping)
            {
                mapping.HashDbChecksum = checksum;
                DateTime? lastSaved = checksum == null || checksum.Length == 0
                    ? (DateTime?) DateTime.MinValue.ToUniversalTime()
                    : null;
                UpdateLastSaved(mapping, lastSaved, lastSaved == null);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when the realm has no mapping.
        /// </summary>
        private void UpdateLastSaved(Guid realmGuid, DateTime? lastSaved = null)
        {
            var mapping = GetRealmMappingThreadSafe(realmGuid, true);
            UpdateLastSaved(mapping, lastSaved);
        }

        /// <summary>
        /// A null time means now. By default LastAccessed is set to the same value, so the realm
        /// does not look changed since the save; pass false to move only LastSaveTime.
        /// </summary>
        private void UpdateLastSaved(RealmMapping mapping, DateTime? lastSaved = null,
            bool updateLastAccessed = true)
        {
            var date = lastSaved ?? DateTime.UtcNow;
            lock (mapping)
            {
                mapping.LastSaveTime = date;
                if (updateLastAccessed)
                {
                    UpdateLastAccess(mapping, mapping.LastSaveTime);
                }
            }
        }

        private void UpdateLastAccess(Guid realmGuid, DateTime? lastAccessed = null)
        {
            var mapping = GetRealmMappingThreadSafe(realmGuid, true);
            UpdateLastAccess(mapping, lastAccessed);
        }

        /// <summary>
        /// Stamps the realm as used, now by default. A LastAccessed later than LastSaveTime means
        /// unsaved changes to the periodic save, the unload check and the startup rebuild check.
        /// </summary>
        private void UpdateLastAccess(RealmMapping mapping, DateTime? lastAccessed = null)
        {
            var date = lastAccessed ?? DateTime.UtcNow;
            lock (mapping)
            {
                mapping.LastAccessed = date;
            }
        }

        /// <summary>
        /// Rewrites the connection details file with the current IPv4 addresses, unless
        /// AutoRenewDisabled is set. Both call sites pass onlyOnIpAddressChange as false, so every
        /// call saves. The file is written with SaveFile using the caller's locker, which is the
        /// lock already held on the realms mapping file.
        /// </summary>
        private void SaveConnectionDetails(bool onlyOnIpAddressChange, FileLocker locker)
        {
            if (!configDetails.AutoRenewDisabled)
            {
                var foundIpsV4 = NetworkingUtilities.GetLocalIpV4Addresses(true).ToArray();
                var newIps = String.Join("|", foundIpsV4);

                if (!onlyOnIpAddressChange || !newIps.Equals(configDetails.Address, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        LogNetworkCards(foundIpsV4);
                    }
                    catch (Exception e)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error while logging IP addresses", e);
                    }

                    configDetails.Address = newIps;
                    this.SaveFile(configDetails, providerFactory.ProfileFolderProvider.DedupServiceConnectionDetailsPath,
                        TimeSpan.FromMinutes(1), locker);

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Dedup service with ID: " + configDetails.Id + " updated address to " +
                        newIps);
                }
            }
        }

        /// <summary>
        /// Standalone save for callers that hold no lock: it takes its own exclusive lock on the
        /// mappings file, waiting up to ten minutes.
        /// </summary>
        private void SaveRealmMappings()
        {
            using (var fileLocker =
                new FileLocker(providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath,
                    true, FileLockerPathProviderSimple.Instance, logProvider))
            {
                fileLocker.Lock(FileAccess.ReadWrite, FileShare.None, TimeSpan.FromMinutes(10));
                FolderOp.Create(providerFactory.ProfileFolderProvider.DedupServiceFolderParent);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Saving Realm Mappings");
                SaveRealmMappings(fileLocker);
            }
        }

        /// <summary>
        /// Writes the mappings file through SaveFile while holding the list lock, so no mapping is
        /// added during the write. On failure it leaves a failure marker before rethrowing.
        /// SetupRebuildStatus treats that marker as a reason to rebuild every realm on the next
        /// start.
        /// </summary>
        private void SaveRealmMappings(FileLocker locker)
        {
            lock (realmMappingsFile)
            {
                FolderOp.Create(providerFactory.ProfileFolderProvider.DedupServiceFolderParent);
                try
                {
                    SaveFile(realmMappingsFile, providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath,
                        TimeSpan.FromMinutes(1), locker);
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Realm Mapping File Saved");
                }
                catch (Exception e)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        "Error while saving Realm Mapping File: " + e);
                    EnsureFailedRealmMappingFileExists(DateTime.UtcNow.ToUniversalTime());
                    throw;
                }

            }
        }

        /// <summary>
        /// At most one marker is kept: if any *.details_mappings.dat already exists, nothing is
        /// written. A new marker is an empty file named from the given time in yyyyMMdd'T'HHmmssK
        /// format, which for a UTC time ends in Z.
        /// </summary>
        private void EnsureFailedRealmMappingFileExists(DateTime newTimeStamp)
        {
            var folder = providerFactory.ProfileFolderProvider.DedupServiceFolderParent;

            var foundFailedRealmMappingFile = FolderSearch.GetFilePattern(folder, "*.details_mappings.dat").FirstOrDefault();

            if (foundFailedRealmMappingFile == null)
            {
                var fileName = $"{newTimeStamp:yyyyMMdd'T'HHmmssK}";
                var failedFile = Paths.CombineMultiple(folder, fileName + ".details_mappings.dat");

                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Saving GUID File: " + failedFile);
                Lannoto.Base.IO.TextWriter.WriteAllText(failedFile, string.Empty);
            }
            else
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "No need to save new failed realm mappings file: " + foundFailedRealmMappingFile);
            }
        }

        /// <summary>
        /// Deletes every failure marker. SetupRebuildStatus calls it only after all realms have
        /// been marked, so a stop during that loop leaves the markers for the next start.
        /// </summary>
        private void RemoveFailedRealmMappingFiles()
        {
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Removing failed realm mapping files");
            var filePaths = FolderSearch.GetFilePattern(providerFactory.ProfileFolderProvider.DedupServiceFolderParent, "*.details_mappings.dat").ToList();

            if (filePaths.Any())
            {
                foreach (var filePath in filePaths)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        "Removing file " + filePath);
                    FileOp.SafeDelete(filePath);
                }
            }

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Removing failed realm mapping files completed");
        }

        /// <summary>
        /// Saves each loaded realm, then the connection details and the mappings file, all under
        /// one exclusive lock on the mappings file. With saveChangedOnly, a realm is saved only
        /// when it changed since its last save and has been idle for SaveHashDbAfterMinutes. A
        /// realm last accessed at time T is saved on the first pass after T plus that interval,
        /// unless a newer access moves T. A failing realm has its checksum cleared and the loop
        /// goes on.
        /// </summary>
        private void SaveAllRealmsData(bool serviceClosing, bool saveChangedOnly = false)
        {
            using (logProvider.TraceRegion(this, MethodBase.GetCurrentMethod(), "Save All Realms Data"))
            {
                try
                {
                    Exception lastSaveException = null;

                    if (HashDbDictionary != null)
                    {
                        using (var fileLocker =
                            new FileLocker(providerFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath,
                                true, FileLockerPathProviderSimple.Instance, logProvider))
                        {
                            fileLocker.Lock(FileAccess.ReadWrite, FileShare.None, TimeSpan.FromMinutes(1));
                            FolderOp.Create(providerFactory.ProfileFolderProvider.DedupServiceFolderParent);
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                saveChangedOnly ? "Saving all changed realms" : "Saving all loaded realms");
                            Dictionary<Guid, HashDB> dictionaryCopy;
                            lock (HashDbDictionary)
                            {
                                // A snapshot of the dictionary lets realms be saved without
                                // holding the dictionary lock for the whole pass.
                                dictionaryCopy = new Dictionary<Guid, HashDB>(HashDbDictionary);
                            }

                            foreach (var mappingDb in dictionaryCopy)
                            {
                                try
                                {
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                        $"Getting RealmMapping: {mappingDb.Key}");
                                    // A loaded database without a mapping throws here, and the
                                    // catch below then tries to clear that realm's checksum.
                                    RealmMapping mapping = GetRealmMappingThreadSafe(mappingDb.Key, true);
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                        $"Getting RealmMapping Lock: {mappingDb.Key}");

                                    lock (mapping)
                                    {
                                        if (saveChangedOnly == false
                                            || (mapping.LastAccessed > mapping.LastSaveTime
                                                && DateTime.UtcNow > mapping.LastAccessed.Add(Constants.SaveHashDbAfterMinutes)))
                                        {
                                            if (saveChangedOnly)
                                            {
                                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                                    $"Realm {mapping.RealmGuid} LastAccessed: {mapping.LastAccessed}");
                                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                                    $"Realm {mapping.RealmGuid} LastSaved: {mapping.LastSaveTime}");
                                            }
                                            else
                                            {
                                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                                    $"Saving Realm {mapping.RealmGuid}");
                                            }

                                            // This log call also stamps LastAccessed through
                                            // IsRebuildRequired; the checksum update after the
                                            // save then sets both dates again.
                                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                                $"RebuildRequired {mapping.RealmGuid} : {IsRebuildRequired(mapping)}");
                                            var checksum = SafeSaveHashDb(mapping, mappingDb.Value, serviceClosing);
                                            UpdateRealmChecksum(mapping, checksum);
                                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                                $"Realm {mapping.RealmGuid} saved");
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                        $"Error while Saving Realm {mappingDb.Key}", e);
                                    lastSaveException = e;
                                    // An empty checksum marks the realm as unsaved, so its next
                                    // load rejects whatever file is on disk.
                                    UpdateRealmChecksum(mappingDb.Key, new byte[0]);
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                        $"Realm {mappingDb.Key} checksum invalidated");
                                }
                            }

                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                "Getting All realm mappings lock");
                            // The mappings file is written after the realm loop so that it records
                            // the checksums just produced. It is written even when some realm
                            // failed.
                            lock (realmMappingsFile)
                            {
                                SaveConnectionDetails(false, fileLocker);
                                SaveRealmMappings(fileLocker);
                            }

                            // The last failure is rethrown only to reach the outer catch, which
                            // logs it; this method itself does not throw.
                            if (lastSaveException != null)
                            {
                                throw lastSaveException;
                            }

                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                saveChangedOnly ? "Saving all changed realms completed" : "Saving all loaded realms completed");
                        }
                    }
                }
                catch (Exception e)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to save All Checksum DBs", e);
                }
            }
        }

        /// <summary>
        /// Saves one realm, then the connection details and the mappings file, and returns true
        /// only if all of that succeeded. Any failure is logged and gives false rather than an
        /// exception. A locker passed in must already hold the mappings file lock and stays owned
        /// by the caller; otherwise one is created, locked and disposed here. A realm whose
        /// database is not loaded skips the hash save but still writes the mappings file and
        /// returns true.
        /// </summary>
        private bool SaveRealmData(RealmMapping mapping, FileLocker saveFileLocker = null)
        {
            try
            {
                if (HashDbDictionary != null)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"Saving Realm Data {mapping.RealmGuid}");

                    FileLocker fileLocker = null;
                    try
                    {
                        fileLocker = saveFileLocker ?? new FileLocker(providerFactory.ProfileFolderProvider
                                         .DedupServiceRealmsMappingPath,
                                     true, FileLockerPathProviderSimple.Instance, logProvider);

                        if (saveFileLocker == null)
                        {
                            fileLocker.Lock(FileAccess.ReadWrite, FileShare.None, TimeSpan.FromMinutes(1));
                        }

                        FolderOp.Create(providerFactory.ProfileFolderProvider.DedupServiceFolderParent);
                        Exception lastSaveException = null;
                        try
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Getting RealmMapping: {mapping.RealmGuid}");
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Getting RealmMapping Lock: {mapping.RealmGuid}");
                            lock (mapping)
                            {
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    $"RebuildRequired {mapping.RealmGuid} : {IsRebuildRequired(mapping)}");
                                var db = GetHashDb(mapping.RealmGuid);
                                if (db != null)
                                {
                                    var checksum = SafeSaveHashDb(mapping, db, false);
                                    UpdateRealmChecksum(mapping, checksum);
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                        $"Realm Data {mapping.RealmGuid} saved");
                                }
                                else
                                {
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                        $"Realm Data {mapping.RealmGuid} not found...skipping save realm data");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Error while Saving Realm {mapping.RealmGuid}", e);
                            lastSaveException = e;
                            // An empty checksum marks the realm as unsaved. The mappings file
                            // below is still written, so it records that state.
                            UpdateRealmChecksum(mapping, new byte[0]);
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                $"Realm {mapping.RealmGuid} checksum invalidated");
                        }

                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            "Getting All realm mappings lock");
                        lock (realmMappingsFile)
                        {
                            SaveConnectionDetails(false, fileLocker);
                            SaveRealmMappings(fileLocker);
                        }

                        if (lastSaveException != null)
                        {
                            throw lastSaveException;
                        }

                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Realm Data {mapping.RealmGuid} saved and mappings updated");
                        return true;
                    }
                    finally
                    {
                        // Only a locker created here is disposed; a caller's locker must stay held
                        // for the caller's remaining work.
                        if (saveFileLocker == null)
                        {
                            fileLocker?.Dispose();
                        }
                    }
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Hash Dictionary is empty");
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Failed to save Checksum DB for {mapping.RealmGuid}", e);
            }

            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                $"SaveRealmData HashDB for {mapping.RealmGuid} failed");
            return false;
        }

        #region Realm Mapping Management

        /// <summary>
        /// Marks every realm Required; only realms currently in NotRequired change.
        /// </summary>
        private void Rebuild()
        {
            lock (realmMappingsFile)
            {
                foreach (var map in realmMappingsFile.RealmMappings)
                {
                    Rebuild(map);
                }
            }

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Rebuild Required set for all Realms");
        }

        /// <summary>
        /// An unknown realm is logged and ignored.
        /// </summary>
        private void Rebuild(Guid realmGuid)
        {
            var mapping = GetRealmMappingThreadSafe(realmGuid);
            if (mapping == null)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Rebuild for Realm {realmGuid} could not be set");
                return;
            }

            Rebuild(mapping);
        }

        /// <summary>
        /// Requests a rebuild by moving NotRequired to Required. A realm already in Required,
        /// ReBuilding or ReBuildError keeps its state, so corruption found during a rebuild does
        /// not restart the rebuild here.
        /// </summary>
        private void Rebuild(RealmMapping mapping)
        {
            lock (mapping)
            {
                ChangeMappingState(mapping, RebuildState.Required, RebuildState.NotRequired);
            }
        }

        /// <summary>
        /// Moves Required to ReBuilding. ChangeMappingState stamps LastRebuildEventTime, which
        /// starts the rebuild timeout.
        /// </summary>
        private void ReBuilding(RealmMapping realmMapping)
        {
            lock (realmMapping)
            {
                ChangeMappingState(realmMapping, RebuildState.ReBuilding, RebuildState.Required);
            }
        }

        /// <summary>
        /// Clears the stored checksum before emptying the database, so a stop right after the reset
        /// cannot leave a file that matches a stored checksum. Without a database argument the
        /// loaded one is used, and an unloaded realm throws.
        /// </summary>
        private void ResetHashDb(RealmMapping realmMapping, HashDB hashDb = null)
        {
            lock (realmMapping)
            {
                UpdateRealmChecksum(realmMapping.RealmGuid, new byte[0]);
                lock (HashDbDictionary)
                {
                    hashDb = hashDb ?? GetHashDb(realmMapping.RealmGuid, true);
                    hashDb.Reset();
                }
            }
        }

        /// <summary>
        /// Moves ReBuilding to ReBuildError; any other state stays.
        /// </summary>
        private void RebuildError(RealmMapping mapping)
        {
            if (mapping == null)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Rebuild Error for Realm {mapping.RealmGuid} could not be set");
                return;
            }

            ChangeMappingState(mapping, RebuildState.ReBuildError, RebuildState.ReBuilding);
        }

        /// <summary>
        /// Applies one transition of the rebuild state. With oldState, the change happens only if
        /// the realm is in exactly that state; without it, any different state is overwritten.
        /// Entering ReBuilding stamps LastRebuildEventTime, and a refused change is only logged.
        /// The transitions used here are NotRequired to Required, Required to ReBuilding,
        /// ReBuilding to NotRequired, and ReBuilding to ReBuildError, either from RebuildError or
        /// from the timeout.
        /// </summary>
        private void ChangeMappingState(RealmMapping mapping, RebuildState newState,
            RebuildState? oldState = null)
        {
            lock (mapping)
            {
                if ((oldState.HasValue && mapping.RebuildState == oldState.Value)
                    || (!oldState.HasValue && newState != mapping.RebuildState))
                {
                    var oldStateCopy = mapping.RebuildState;
                    mapping.RebuildState = newState;

                    if (mapping.RebuildState == RebuildState.ReBuilding)
                    {
                        mapping.LastRebuildEventTime = DateTime.UtcNow;
                    }

                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"Realm {mapping.RealmGuid} State set to: {mapping.RebuildState} from: {oldStateCopy}");
                }
                else
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), oldState.HasValue
                        ? $"Realm {mapping.RealmGuid} State CANNOT be set to: {newState} from: {mapping.RebuildState} oldState: {oldState.Value}"
                        : $"Realm {mapping.RealmGuid} State CANNOT be set to: {newState} from: {mapping.RebuildState} oldState: N/A");
                }
            }
        }

        private bool IsRebuildRequired(Guid realmGuid, bool rebuildMode = false)
        {
            var mapping = GetRealmMappingThreadSafe(realmGuid);
            return IsRebuildRequired(mapping, rebuildMode);
        }

        /// <summary>
        /// Has a side effect: it stamps LastAccessed, so every check counts as use of the realm. In
        /// rebuild mode only ReBuildError blocks; otherwise every state except NotRequired does.
        /// For example, a Required realm refuses a normal TrackBlock but accepts one sent in
        /// rebuild mode.
        /// </summary>
        private bool IsRebuildRequired(RealmMapping mapping, bool rebuildMode = false)
        {
            lock (mapping)
            {
                UpdateLastAccess(mapping);

                if (rebuildMode)
                {
                    return mapping.RebuildState == RebuildState.ReBuildError;
                }

                return mapping.RebuildState != RebuildState.NotRequired;
            }
        }

        /// <summary>
        /// Moves a ReBuilding realm to ReBuildError when no rebuild progress was stamped within
        /// RebuildProgressMinutesTimeout. LastRebuildEventTime is refreshed on entering ReBuilding
        /// and by each rebuild-mode TrackBlock. The list is copied so mapping locks are taken
        /// without holding the list lock.
        /// </summary>
        private void MonitorRebuildingRealmsProgress()
        {
            using (logProvider.TraceRegion(this, MethodBase.GetCurrentMethod(), "Monitor Realm Rebuilds"))
            {
                List<RealmMapping> mappingCopy;
                lock (realmMappingsFile)
                {
                    mappingCopy = new List<RealmMapping>(realmMappingsFile.RealmMappings);
                }

                foreach (var realmMapping in mappingCopy)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"Getting RealmMapping Lock: {realmMapping.RealmGuid}");
                    lock (realmMapping)
                    {
                        if (realmMapping.RebuildState == RebuildState.ReBuilding)
                        {
                            if (realmMapping.LastRebuildEventTime.Add(Constants.RebuildProgressMinutesTimeout) <
                                DateTime.UtcNow)
                            {
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    $"Realm: {realmMapping.RealmGuid} rebuilding timeout: {realmMapping.LastRebuildEventTime} UTC: {DateTime.UtcNow}"
                                );
                                ChangeMappingState(realmMapping, RebuildState.ReBuildError);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets LastSaveTime to DateTime.MinValue.ToUniversalTime() and saves the mappings file at
        /// once. If the process stops before the next realm save, the file on disk already shows
        /// the realm as unsaved. Only the first untrack after a save writes the file, because later
        /// ones find the value already set. The file is saved outside the mapping lock.
        /// </summary>
        private void CheckRealmMappingsRequiresSave(RealmMapping mapping)
        {
            var save = false;
            lock (mapping)
            {
                if (mapping.LastSaveTime != DateTime.MinValue.ToUniversalTime())
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"Realm {mapping.RealmGuid} requires last saved to be updated");
                    UpdateLastSaved(mapping, DateTime.MinValue.ToUniversalTime(), false);
                    save = true;
                }
            }

            if (save)
            {
                SaveRealmMappings();
            }
        }

        /// <summary>
        /// Throws when a realm claims to be clean, that is NotRequired with a non-empty checksum,
        /// yet LastAccessed is later than LastSaveTime; InitialiseHashDbIfNeeded turns the throw
        /// into a rebuild. A realm with an empty checksum, or one already awaiting a rebuild,
        /// passes.
        /// </summary>
        private void CheckMappingDatesBeforeLoading(Guid realmGuid)
        {
            var mapping = GetRealmMapping(realmGuid);
            if (mapping != null
                && mapping.LastAccessed > mapping.LastSaveTime
                && mapping.RebuildState == RebuildState.NotRequired
                && mapping.HashDbChecksum?.Length > 0)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Realm {realmGuid} has invalid dates");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"LastAccessed: {mapping.LastAccessed}");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"LastSaved:    {mapping.LastSaveTime} ");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"RebuildState: {mapping.RebuildState}");
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Checksum:     " + BitConverter.ToString(mapping.HashDbChecksum));
                throw new Exception("ALTERR_DEDUPTCPSERVER_113");
            }
        }

        #endregion

        #region Memory
        /// <summary>
        /// The count in the region title is read before the dictionary lock is taken; the listing
        /// itself is taken under the lock.
        /// </summary>
        private void LogCurrentlyLoadedHashDBs()
        {
            using (logProvider.TraceRegion(this, MethodBase.GetCurrentMethod(),
                "Listing currently loaded HashDBs in Memory: " + HashDbDictionary.Count))
            {
                lock (HashDbDictionary)
                {
                    foreach (var mappingDb in HashDbDictionary)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Hash DB {mappingDb.Key} is loaded");
                    }
                }
            }
        }

        /// <summary>
        /// Frees the databases of realms that have been idle past UnloadHashDbAfterMinutes, have no
        /// recorded tokens, and were saved at or after their last access. A realm with unsaved
        /// changes is kept. The timer unloads before it saves, so such a realm is saved on one pass
        /// and unloaded on a later one. Returns true if anything was freed, so the caller runs a
        /// garbage collection.
        /// </summary>
        private bool UnloadUnusedHashDBs()
        {
            var countUnloaded = 0;
            using (logProvider.TraceRegion(this, MethodBase.GetCurrentMethod(), "Unloading Unused Hash DBs"))
            {
                Dictionary<Guid, HashDB> dictionaryCopy;
                lock (HashDbDictionary)
                {
                    dictionaryCopy = new Dictionary<Guid, HashDB>(HashDbDictionary);
                }

                foreach (var mappingDb in dictionaryCopy)
                {
                    try
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Getting RealmMapping: {mappingDb.Key}");
                        RealmMapping mapping = GetRealmMappingThreadSafe(mappingDb.Key, true);
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Getting RealmMapping Lock: {mappingDb.Key}");

                        lock (mapping)
                        {
                            // All three conditions are read under the mapping lock, so an access
                            // or token added by another thread cannot slip in between the check
                            // and the disposal.
                            if (mapping.LastAccessed.Add(Constants.UnloadHashDbAfterMinutes) < DateTime.UtcNow &&
                                mapping.RealmTokens.Count == 0 &&
                                mapping.LastSaveTime >= mapping.LastAccessed)
                            {
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    $"Inactivity time passed. Disposing Hash DB {mappingDb.Key}");
                                DisposeHashDbAndKillListManager(mapping);
                                countUnloaded++;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"UNABLE TO DISPOSE OF {mappingDb.Key}", e);
                    }
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Number of unloaded hash DBs: {countUnloaded}");
            }

            return countUnloaded > 0;
        }

        #endregion

        /// <summary>
        /// One periodic pass, in this order: unload idle realms, time out stalled rebuilds, save
        /// changed realms, log what is loaded, collect garbage if anything was unloaded, and log
        /// free memory. A call that arrives while timerRunning is set skips the pass. Exceptions
        /// are logged, so the timer keeps firing.
        /// </summary>
        private void TimerElapsedEvent(Object sender, ElapsedEventArgs args)
        {
            if (!timerRunning)
            {
                try
                {
                    timerRunning = true;
                    var unloaded = UnloadUnusedHashDBs();
                    MonitorRebuildingRealmsProgress();
                    SaveAllRealmsData(false, true);
                    LogCurrentlyLoadedHashDBs();
                    if (unloaded)
                    {
                        GC.Collect();
                    }

                    GetFreeMemory();
                }
                catch (Exception e)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        "EXCEPTION OCCURED WHILE PROCESSING TIMER: ", e);
                }
                finally
                {
                    timerRunning = false;
                }
            }
            else
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Timer is still running, skipping");
            }
        }

        /// <summary>
        /// Lets other components check a job's token against the same table the handshake uses. An
        /// empty token or an unknown job gives false; otherwise the two strings must match exactly,
        /// case included.
        /// </summary>
        public bool AuthenticateJob(string jobId, string authToken)
        {
            if (string.IsNullOrEmpty(authToken))
            {
                return false;
            }

            string knownAuthToken = null;

            lock (activeAuthenticationTokensJobId)
            {
                if (activeAuthenticationTokensJobId.TryGetValue(jobId, out knownAuthToken))
                {
                    return knownAuthToken == authToken;
                }
            }

            return false;
        }
    }
}
