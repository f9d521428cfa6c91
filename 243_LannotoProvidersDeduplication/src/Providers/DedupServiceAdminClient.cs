/*
 * Keeps a TCP connection to a dedup service and sends it auth-token add and remove messages from a
 * background writer thread. Start first tries the address stored in
 * DedupServiceConnectionDetails.Address, then each address in the constructor's list, and saves
 * the first one that connects. It then starts a reader thread and a writer thread on the same
 * socket. Public calls only place messages on a shared blocking queue, and the writer thread sends
 * them in batches. Stop queues a Disconnect message and closes the queue, which ends the writer;
 * Disconnect closes the socket after a failure. Boolean flags record the connection state, and
 * every error goes to Log.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Base.Collections;
using  Lannoto.Base.Utilities.Threading;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Providers.Deduplication.Service;
using Lannoto.Base.Utilities;
using System.Reflection;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class DedupServiceAdminClient : IDedupServiceAdmin
    {
        public PendingRebuildRequired PendingRebuildRequired
        {
            get;
            set;
        }

        /// <summary>
        /// The constructor swaps a null provider for BlankLogProvider.Instance, so the null check
        /// in Log only matters if that instance is itself null.
        /// </summary>
        private readonly ILogProvider logProvider;
        /// <summary>
        /// A '|'-separated list of candidate hosts, tried in order by Start; every host uses the
        /// same port.
        /// </summary>
        private readonly string addresses;
        private readonly int port;
        private TcpClient tcpClient;
        /// <summary>
        /// Guards each assignment, read and close of tcpClient, so Start, both worker threads and
        /// Disconnect never see the client half-replaced.
        /// </summary>
        readonly object streamLock = new object();
        /// <summary>
        /// Producer side is AddAuthToken, RemoveAuthToken and Stop; the only consumer is
        /// SocketWriter. Closing it is the signal that ends the writer thread.
        /// </summary>
        private BlockingQueueV2<MessageTransmission> transmissionsQueue;
        private Thread readThread;
        private Thread writeThread;
        /// <summary>
        /// started is cleared again by Stop and by any worker-thread failure. stopping and
        /// disconnecting are never cleared, so Stop and Disconnect each do their work only once per
        /// instance.
        /// </summary>
        private bool started = false;
        private bool listeningForData = false;
        private bool disconnecting = false;
        private bool stopping = false;

        public DedupServiceAdminClient(string addresses, int port, ILogProvider logProvider = null)
        {
            this.addresses = addresses;
            this.port = port;
            this.logProvider = logProvider ?? BlankLogProvider.Instance;
        }

        public void Start()
        {
            try
            {
                // A second Start while already started only logs. It opens no new socket and
                // starts no new threads.
                if (!started)
                {
                    started = true;

                    // Created here rather than in the constructor, so a restart after a failure
                    // gets a fresh queue.
                    transmissionsQueue = new BlockingQueueV2<MessageTransmission>(16);

                    bool connected = false;

                    // With the auto-discover we have to try to connect with each interface
                    try
                    {
                        // Try the previously used IP address
                        if (!String.IsNullOrEmpty(DedupServiceConnectionDetails.Address))
                        {
                            // A failure on the saved address is caught just below, so control
                            // falls through to the candidate list instead of aborting Start.
                            lock (streamLock)
                            {
                                Log(MethodInfo.GetCurrentMethod().Name, "Connecting using saved IP: " + DedupServiceConnectionDetails.Address);
                                tcpClient = new TcpClient(DedupServiceConnectionDetails.Address, port) { NoDelay = true };
                                connected = true;
                                Log(MethodInfo.GetCurrentMethod().Name, "Connection established using saved IP");
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        Log(MethodInfo.GetCurrentMethod().Name, "Could not connect using saved IP " + DedupServiceConnectionDetails.Address, e);
                    }

                    if (!connected)
                    {
                        Log(MethodInfo.GetCurrentMethod().Name, "Possible IP Addresses to connect to: " + addresses);
                        // The first host that connects ends the loop and is written back as the
                        // saved address, so the next Start tries it first. With "a|b|c", if a
                        // fails and b connects, c is never tried and b is saved.
                        foreach (string ipAddress in addresses.Split('|'))
                        {
                            try
                            {
                                lock (streamLock)
                                {
                                    Log(MethodInfo.GetCurrentMethod().Name, "Connecting using IP: " + ipAddress);
                                    tcpClient = new TcpClient(ipAddress, port) { NoDelay = true };
                                    Log(MethodInfo.GetCurrentMethod().Name, "Connection established");
                                    connected = true;

                                    DedupServiceConnectionDetails.Address = ipAddress;

                                    break;
                                }
                            }
                            catch(Exception e)
                            {
                                Log(MethodInfo.GetCurrentMethod().Name, "Could not connect to " + ipAddress, e);
                            }
                        }

                        if (!connected)
                        {
                            Log(MethodInfo.GetCurrentMethod().Name, "Could not establish a connection to dedup service");
                            // The outer catch of this method catches this too, so callers get
                            // ALTERR_DEDUPSERVICEADMINCLIENT_001 with this exception as its inner
                            // exception.
                            throw new Exception("ALTERR_DEDUPSERVICEADMINCLIENT_004");
                        }
                    }

                    // Both threads are started only after tcpClient is set, because each calls
                    // tcpClient.GetStream as soon as it begins.
                    readThread = Lannoto.Common.Utils.Threads.Create(StartListeningForIncomingData, "DedupTcpClientSocketReader");
                    readThread.Start();

                    writeThread = Lannoto.Common.Utils.Threads.Create(SocketWriter, "DedupTcpClientSocketWriter");
                    writeThread.Start();
                }
                else
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "Socket is already opened");
                }
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Exception while opening socket", ex);
                // Start leaves the client not started with its socket closed before rethrowing.
                // Because disconnecting stays set, a later failure will not close the socket
                // again.
                started = false;
                Disconnect();
                throw new Exception("ALTERR_DEDUPSERVICEADMINCLIENT_001", ex);
            }
        }

        public void Stop()
        {
            if (!stopping)
            {
                stopping = true;
                try
                {
                    if (transmissionsQueue != null && !transmissionsQueue.Closed)
                    {
                        try
                        {
                            // The Disconnect message is queued only while the reader thread is
                            // active, so the server is told only about a connection that was fully
                            // started. An enqueue failure is logged and does not stop the queue
                            // from being closed.
                            if (started && listeningForData)
                            {
                                var disconnectTransmission = new MessageTransmission { MessageType = MessageType.Disconnect, MessagePayload = new DisconnectTransmission() };
                                transmissionsQueue.Enqueue(disconnectTransmission, Lannoto.Contracts.Data.DataTransfer.Constants.DedupServerEnqueueTimeout);
                            }
                        }
                        catch(Exception ex)
                        {
                            Log(MethodInfo.GetCurrentMethod().Name, "Disconnect Enqueue failed", ex);
                        }
                        try
                        {
                            // After Close, DequeueAll in SocketWriter returns null, so the writer
                            // sends what it already took and then leaves its loop.
                            transmissionsQueue.Close();
                        }
                        catch(Exception ex)
                        {
                            Log(MethodInfo.GetCurrentMethod().Name, "Disconnect Enqueue failed", ex);
                        }
                    }
                    try
                    {
                        // The wait is bounded by DedupServerJoinTimeout. If the writer is stuck on
                        // the socket, Stop returns anyway and the thread keeps running.
                        writeThread?.Join(Lannoto.Contracts.Data.DataTransfer.Constants.DedupServerJoinTimeout);
                    }
                    catch(Exception ex)
                    {
                        Log(MethodInfo.GetCurrentMethod().Name, "Write Thread Join Failed", ex);
                    }
                    
                    started = false;
                    listeningForData = false;
                }
                catch (Exception ex)
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "Exception while Stopping Admin Client", ex);
                }
            }
        }

        /// <summary>
        /// Runs on the reader thread. It receives one transmission, and because the switch has only
        /// a default branch, any message type throws ALTERR_DEDUPSERVICEADMINCLIENT_003. That leads
        /// to the general catch, which disconnects. The method otherwise blocks in Receive until
        /// data arrives or the socket fails.
        /// </summary>
        private void StartListeningForIncomingData()
        {
            if (started && !listeningForData)
            {
                listeningForData = true;
                try
                {
                    NetworkStream networkStream;

                    lock (streamLock)
                    {
                        networkStream = tcpClient.GetStream();
                    }

                    // Disposing the BinaryReader also disposes the NetworkStream it wraps, so
                    // leaving this block closes the stream the writer thread is using too.
                    using (var binaryReader = new BinaryReader(networkStream))
                    {
                        MessageTransmission transmission = new MessageTransmission();
                        transmission.Receive(binaryReader);

                        switch (transmission.MessageType)
                        {
                            default:
                                Log(MethodInfo.GetCurrentMethod().Name, String.Format("Received Message Type: {0} not supported", transmission.MessageType));
                                throw new Exception("ALTERR_DEDUPSERVICEADMINCLIENT_003");
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex.InnerException is IOException)
                {
                    if (disconnecting || stopping)
                    {
                        Log(MethodInfo.GetCurrentMethod().Name, "Socket Read Thread closed");
                    }
                    else
                    {
                        Log(MethodInfo.GetCurrentMethod().Name, "Read thread IO Exception", ex);
                        Disconnect();
                        started = false;
                        listeningForData = false;
                    }
                }
                catch (Exception ex)
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "Error while listening for data", ex);
                    Disconnect();
                    started = false;
                    listeningForData = false;
                }
            }
        }

        /// <summary>
        /// Silently does nothing unless started. The enqueue waits up to
        /// DedupAdminClientAddOrRemoveTokenTimeout for queue space, so it can block the caller
        /// while the writer is behind.
        /// </summary>
        public void AddAuthToken(string jobId, string authToken)
        {
            if (started)
            {
                var addAuthTokenTransmission = new MessageTransmission { MessageType = MessageType.AddAuthToken, MessagePayload = new AddAuthTokenTransmission { JobId = jobId, AuthToken = authToken } };
                transmissionsQueue.Enqueue(addAuthTokenTransmission, Lannoto.Contracts.Data.DataTransfer.Constants.DedupAdminClientAddOrRemoveTokenTimeout);
            }
        }

        public void RemoveAuthToken(string jobId, string authToken)
        {
            if (started)
            {
                var removeAuthTokenTransmission = new MessageTransmission { MessageType = MessageType.RemoveAuthToken, MessagePayload = new RemoveAuthTokenTransmission { JobId = jobId, AuthToken = authToken } };
               transmissionsQueue.Enqueue(removeAuthTokenTransmission, Lannoto.Contracts.Data.DataTransfer.Constants.DedupAdminClientAddOrRemoveTokenTimeout);
            }
        }

        /// <summary>
        /// Runs on the writer thread. Each loop takes every queued transmission at once and
        /// serializes them into one in-memory buffer. It then sends that buffer with a single write
        /// and flush, so a batch reaches the socket as one write.
        /// </summary>
        private void SocketWriter()
        {
            try
            {
                using (var memoryStream = new MemoryStream())
                using (var writer = new BinaryWriter(memoryStream))
                {
                    NetworkStream networkStream;
                    lock (streamLock)
                    {
                        networkStream = tcpClient.GetStream();
                    }

                    using (var binaryWriter = new BinaryWriter(networkStream))
                    {
                        while (true)
                        {
                            // Resets position and length but keeps the buffer's capacity, so each
                            // batch reuses the same array without reallocating.
                            writer.Seek(0, SeekOrigin.Begin);
                            writer.BaseStream.SetLength(0);

                            var transmissions = transmissionsQueue.DequeueAll();
                            if (transmissions == null)
                            {
                                Log(MethodInfo.GetCurrentMethod().Name, "Socket Writer Thread Closed");
                                break;
                            }

                            foreach (var transmission in transmissions)
                            {
                                transmission.Send(writer);
                            }

                            // GetBuffer returns the whole underlying array, which can be longer
                            // than the data. Only memoryStream.Length bytes are written: a batch
                            // of 120 bytes in a 256-byte array sends 120 bytes.
                            var data = memoryStream.GetBuffer();

                            binaryWriter.Write(data, 0, (int)memoryStream.Length);
                            binaryWriter.Flush();
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                // As on the reader, an IOException is treated as a normal close only when
                // Disconnect or Stop is already running. Any other failure disconnects and clears
                // the state flags.
                if (disconnecting || stopping)
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "Socket Writer Thread closed");
                }
                else
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "Socket Writer IO Exception", ex);
                    Disconnect();
                    started = false;
                    listeningForData = false;
                }
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Error in Socket Writer", ex);
                Disconnect();
                started = false;
                listeningForData = false;
            }
        }

        /// <summary>
        /// Closes the socket at most once per instance, under streamLock, and sets tcpClient to
        /// null. Closing it makes a blocked read or write on the other thread throw, which ends
        /// that thread through its catch.
        /// </summary>
        private void Disconnect()
        {
            if (!disconnecting)
            {
                disconnecting = true;

                try
                {
                    lock (streamLock)
                    {
                        try
                        {
                            if (tcpClient != null)
                            {
                                tcpClient.Close();
                                tcpClient = null;
                                Log(MethodInfo.GetCurrentMethod().Name, "TCP Client disposed");
                            }
                        }
                        catch(Exception e)
                        {
                            Log(MethodInfo.GetCurrentMethod().Name, "Socket could not be disconnected", e);
                        }
                    }
                }
                catch(Exception e)
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "Disconnect failed", e);
                }
            }
        }

        /// <summary>
        /// type is the calling method's name, used with the runtime type name to build the log
        /// label.
        /// </summary>
        private void Log(string type, string text, Exception ex = null)
        {
            if (logProvider == null)
            {
                return;
            }

            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type), text);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type), text, ex);
            }

            // Messages are also echoed to the console when the process runs interactively, though
            // only the text is printed, not the exception.
            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }
    }
}
