/*
 * Keeps one TLS-over-TCP connection to a host. Connect opens the socket with a timeout, sends the
 * handshake, starts a background listener and, optionally, a heartbeat timer. Messages in both
 * directions are UTF-8 JSON followed by a configured splitter. The listener splits received text
 * on it, drops instructions with another protocol version or that fail the verification provider,
 * raises OnInstructionReceived and writes an acknowledgement. Every write goes through
 * WriteToSslStream under _streamWriteLock, while _socketConnectivityLock serializes connecting and
 * disconnecting. Listener and heartbeat failures tear the connection down through Disconnect,
 * which raises OnDisconnect.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Data.Socket;
using WelleRix.Sdk.Contracts.Data.Socket.Transmission;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Activity;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Sdk.Contracts.Interfaces.Socket;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.PublicApi.Instructions;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace WelleRix.Sdk.Base.Socket
{
    internal class BaseSocketClient : IBaseSocketClient
    {
        public event Action OnConnect;
        public event Action OnDisconnect;
        public event Action<InstructionBrief> OnInstructionReceived;
        private readonly ILogProvider _logProvider;
        private readonly SocketSettings _socketSettings;
        private SocketConnectionDetails _socketConnectionDetails;
        private HandshakeTransmissionDetails _handshakeTransmissionDetails;
        private readonly UTF8Encoding _utf8Encoder;
        /// <summary>
        /// Guards the stream, TCP client, timer, listener field and _socketOpened, so a write never
        /// runs against a stream that is being built or closed.
        /// </summary>
        private readonly object _streamWriteLock;
        /// <summary>
        /// Held by Connect and DisconnectSocket; whenever both locks are held, this one is taken
        /// before _streamWriteLock.
        /// </summary>
        private readonly object _socketConnectivityLock;
        /// <summary>
        /// Together with the flag below, stops overlapping timer ticks from sending heartbeats at
        /// the same time; a tick that finds one in progress returns.
        /// </summary>
        private readonly object _socketHeartbeatSyncRoot = new object();
        private bool _socketHeartbeatInProgress = false;
        private System.Threading.Timer _timer;
        private TcpClient _tcpClient;
        private SslStream _sslStream;
        private bool _connecting;
        /// <summary>
        /// True only from a completed TLS authentication until teardown; writes and broadcasts are
        /// silently skipped while it is false.
        /// </summary>
        private bool _socketOpened;
        private BackgroundWorker _instructionListener;
        /// <summary>
        /// Starts unsignalled, is reset each time the listener starts, and is set when the listener
        /// loop ends, on both the cancel path and the error path.
        /// </summary>
        private readonly ManualResetEvent _manualResetEvent;
        /// <summary>
        /// Supplied on each Connect and cleared on disconnect; the listener calls it for every
        /// instruction.
        /// </summary>
        private IInstructionVerificationProvider<InstructionBrief> _instructionVerificationProvider;

        /// <summary>
        /// The connection details given here are defaults that Connect may replace; nothing is
        /// opened until Connect runs.
        /// </summary>
        public BaseSocketClient(ILogProvider logProvider, SocketConnectionDetails socketConnectionDetails, SocketSettings socketSettings)
        {
            _logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            _socketConnectionDetails = socketConnectionDetails ?? throw new ArgumentNullException(nameof(socketConnectionDetails));
            _socketSettings = socketSettings ?? throw new ArgumentNullException(nameof(socketSettings));

            // Setup for socket communication
            _utf8Encoder = new UTF8Encoding();
            _streamWriteLock = new object();
            _socketConnectivityLock = new object();

            _manualResetEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Write failures are logged and swallowed, so a failed acknowledgement does not end the
        /// listener loop.
        /// </summary>
        private void AcknowledgeInstruction(AcknowledgeInstructionTransmissionDetails acknowledgeInstructionDetails)
        {
            try
            {
                WriteToSslStream(acknowledgeInstructionDetails);
            }
            catch (Exception ex)
            {
                _logProvider.Trace(ex, MethodBase.GetCurrentMethod().Name,
                    $"Instruction ID: {acknowledgeInstructionDetails.InstructionId} could not be acknowledged");
            }
        }

        /// <summary>
        /// Runs on the worker thread until it is cancelled or fails. Each pass reads until the
        /// accumulated text ends with the splitter, so one pass can carry several messages: with
        /// splitter S, received "aSbS" yields messages a and b. A read of zero bytes means the
        /// server closed the socket and is turned into an exception.
        /// </summary>
        private void InstructionListener_DoWork(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                try
                {
                    var readBuffer = new byte[(int)_socketSettings.SocketTransferBufferSizeBytes];

                    var serverMessageBuilder = new StringBuilder();

                    do
                    {
                        // Reads the NetworkStream into a byte buffer.
                        var bytesRead = _sslStream.Read(readBuffer, 0, (int)_socketSettings.SocketTransferBufferSizeBytes);

                        serverMessageBuilder.Append(_utf8Encoder.GetString(readBuffer, 0, bytesRead));

                        if (bytesRead == 0)
                        {
                            _logProvider.Info($"No data available - Socket closed from server", nameof(InstructionListener_DoWork));

                            throw new Exception("INTERR_SDK_BASE_SOCKET_001");
                        }
                    } while (!serverMessageBuilder.ToString().EndsWith(_socketSettings.SocketTransmissionSplitter));

                    var transmissionMessages = serverMessageBuilder.ToString().Split(new[] { _socketSettings.SocketTransmissionSplitter },
                        StringSplitOptions.RemoveEmptyEntries);

                    foreach (var transmissionMessage in transmissionMessages)
                    {
                        var instruction = JsonConvert.DeserializeObject<InstructionBrief>(transmissionMessage);

                        // A message with an empty protocol version is accepted; one with a
                        // different version is skipped without an acknowledgement, as are
                        // unverified ones.
                        if (!string.IsNullOrEmpty(instruction.ProtocolVersion) && instruction.ProtocolVersion != _socketSettings.ProtocolVersion)
                        {
                            continue;
                        }

                        if (!_instructionVerificationProvider.IsInstructionAuthorityVerified(instruction))
                        {
                            _logProvider.Info("Instruction Authority could not be Verified - Discarding Instruction", nameof(InstructionListener_DoWork));
                            continue;
                        }

                        // Handlers run on this worker thread and must return before the
                        // acknowledgement is written. An exception from a handler reaches the
                        // catch below and disconnects.
                        OnInstructionReceived(instruction);

                        AcknowledgeInstruction(
                            TransmissionMapper.Map(_handshakeTransmissionDetails.ClientId, instruction.InstructionId,
                                _socketSettings.ConsumerType));
                    }
                }
                catch (Exception ex)
                {
                    // Errors after a cancel request, such as a read failing because teardown
                    // closed the stream, just end the loop.
                    if (((BackgroundWorker)sender).CancellationPending)
                    {
                        break;
                    }

                    _logProvider.Trace(ex, MethodBase.GetCurrentMethod().Name, "Failed to Process Listener Response");

                    // Without this, the wait inside Disconnect would run its full five seconds,
                    // because the thread it waits for is this one.
                    _manualResetEvent.Set();

                    Disconnect();

                    return;
                }

                if (((BackgroundWorker)sender).CancellationPending)
                {
                    // Stop reading data when cancellation is invoked.
                    break;
                }

                // Suspend thread to prevent extensive CPU utilisation
                Thread.Sleep(10);
            }

            // Reached when the loop ends by cancellation; the error path signals before its
            // Disconnect, which waits on this event, and returns.
            _manualResetEvent.Set();
        }

        /// <summary>
        /// All three fields must be non-blank; the handshake is the first message written after TLS
        /// setup.
        /// </summary>
        private bool HandshakeTransmissionDetailsValid()
        {
            return _handshakeTransmissionDetails != null && !string.IsNullOrWhiteSpace(_handshakeTransmissionDetails.ClientId) &&
                   !string.IsNullOrWhiteSpace(_handshakeTransmissionDetails.EntityId) && !string.IsNullOrWhiteSpace(_handshakeTransmissionDetails.AuthToken);
        }

        /// <summary>
        /// Holds _streamWriteLock for the whole connect so no write sees a half-built stream. The
        /// TCP connect and the TLS authentication are each waited on for SocketConnectionTimeout
        /// milliseconds, e.g. 5000 allows up to ten seconds in all. SslProtocols.None leaves the
        /// protocol choice to the operating system, and certificate revocation is checked.
        /// </summary>
        private void OpenSocket()
        {
            try
            {
                lock (_streamWriteLock)
                {
                    _tcpClient = new TcpClient();
                    var result = _tcpClient.BeginConnect(_socketConnectionDetails.Host, _socketConnectionDetails.Port, null, null);

                    _logProvider.Info("Begin connect", nameof(OpenSocket));

                    if (!result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(_socketSettings.SocketConnectionTimeout)))
                    {
                        _logProvider.Info("Connect timeout", nameof(OpenSocket));

                        throw new Exception("INTERR_SDK_BASE_SOCKET_002");
                    }

                    _tcpClient.EndConnect(result);

                    _sslStream = new SslStream(_tcpClient.GetStream(), false);

                    _logProvider.Info("Server stream retrieved", nameof(OpenSocket));

                    result = _sslStream.BeginAuthenticateAsClient(_socketConnectionDetails.Host, null, SslProtocols.None, true, null, null);

                    if (!result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(_socketSettings.SocketConnectionTimeout)))
                    {
                        _logProvider.Info("Authenticate timeout", nameof(OpenSocket));

                        throw new Exception("INTERR_SDK_BASE_SOCKET_003");
                    }

                    _sslStream.EndAuthenticateAsClient(result);

                    _logProvider.Info("Server Stream Authenticated", nameof(OpenSocket));

                    _socketOpened = true;

                    _logProvider.Info("Connect OK", nameof(OpenSocket));
                }
            }
            catch (Exception ex)
            {
                // On any failure, partial resources are released without raising OnDisconnect, and
                // the error is rethrown wrapped with the original as its inner exception.
                _logProvider.Trace(ex, MethodBase.GetCurrentMethod().Name, "Failed to connect");

                DisconnectSocket();

                throw new Exception("INTERR_SDK_BASE_SOCKET_004", ex);
            }
        }

        /// <summary>
        /// Stops the listener first, which waits up to five seconds, then under the write lock
        /// disposes the timer, TCP client, stream and worker, and finally forgets the verification
        /// provider. Each field is nulled, so a second call finds nothing left to release.
        /// OnDisconnect fires only when fireEvent is true, from the finally block, so it fires even
        /// if cleanup threw.
        /// </summary>
        private void DisconnectSocket(bool fireEvent = false)
        {
            try
            {
                lock (_socketConnectivityLock)
                {
                    _logProvider.Info("Disconnecting socket", nameof(DisconnectSocket));

                    StopListeningForInstructions();

                    lock (_streamWriteLock)
                    {
                        if (_timer != null)
                        {
                            _timer.Dispose();
                            _timer = null;
                        }

                        if (_tcpClient != null)
                        {
                            _tcpClient.Close();
                            _tcpClient = null;
                        }

                        if (_sslStream != null)
                        {
                            _sslStream.Close();
                            _sslStream.Dispose();
                            _sslStream = null;
                        }

                        if (_instructionListener != null)
                        {
                            _instructionListener.Dispose();
                            _instructionListener = null;
                        }

                        _socketOpened = false;
                    }

                    _instructionVerificationProvider = null;
                }
            }
            catch (Exception ex)
            {
                _logProvider.Trace(ex, MethodBase.GetCurrentMethod().Name, "Socket could not be disconnected");
            }
            finally
            {
                if (fireEvent)
                {
                    _logProvider.Info("Disconnected ready", nameof(DisconnectSocket));

                    OnDisconnect?.Invoke();
                }
            }
        }

        /// <summary>
        /// A failed send tears down the socket without raising OnDisconnect and is rethrown
        /// wrapped.
        /// </summary>
        private void Handshake()
        {
            try
            {
                WriteToSslStream(_handshakeTransmissionDetails);
            }
            catch (Exception ex)
            {
                _logProvider.Trace(ex, MethodBase.GetCurrentMethod().Name, "Failed to send handshake");

                DisconnectSocket();

                throw new Exception("INTERR_SDK_BASE_SOCKET_005", ex);
            }
        }

        /// <summary>
        /// The worker is created once and reused. The event is reset before each run so that
        /// StopListeningForInstructions waits for the end of this run.
        /// </summary>
        private void StartListeningForInstructions()
        {
            if (_instructionListener == null)
            {
                // Start worker thread to listen to any messages coming from cloud
                _instructionListener = new BackgroundWorker() { WorkerSupportsCancellation = true };

                _instructionListener.DoWork += InstructionListener_DoWork;
            }

            _manualResetEvent.Reset();
            _instructionListener.RunWorkerAsync();
        }

        /// <summary>
        /// Does nothing when no listener was ever started. Clearing _socketOpened alongside the
        /// close makes concurrent writes no-ops from then on.
        /// </summary>
        private void StopListeningForInstructions()
        {
            if (_instructionListener == null)
            {
                return;
            }

            _instructionListener.CancelAsync();

            // Closing the stream unblocks a pending Read so the listener can end.
            lock (_streamWriteLock)
            {
                _socketOpened = false;
                _sslStream?.Close();
            }

            // Bounded wait; the event is reset each time the listener starts.
            _manualResetEvent.WaitOne(5000);
        }

        /// <summary>
        /// Returns a result instead of throwing: OK when newly connected or already connecting or
        /// connected, otherwise the exception mapped by ToCloudReturnResult after teardown. The
        /// provider is required and is stored even on the early return, replacing the one the
        /// running listener uses. A null provider is reported as an error and, since the catch
        /// always disconnects, also closes any open connection. A null socketConnectionDetails
        /// keeps the previous details.
        /// </summary>
        public CloudReturnResult Connect(HandshakeTransmissionDetails handshakeTransmissionDetails, SocketConnectionDetails socketConnectionDetails,
            IInstructionVerificationProvider<InstructionBrief> instructionVerificationProvider)
        {
            try
            {
                lock (_socketConnectivityLock)
                {
                    if (instructionVerificationProvider == null)
                    {
                        throw new Exception("INTERR_SDK_BASE_SOCKET_007");
                    }

                    _instructionVerificationProvider = instructionVerificationProvider;

                    CloudReturnResult cloudReturnResult = new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);

                    // Check if already connected or connecting
                    if (_connecting || _socketOpened)
                    {
                        return cloudReturnResult;
                    }

                    _handshakeTransmissionDetails = handshakeTransmissionDetails;

                    if (!HandshakeTransmissionDetailsValid())
                    {
                        throw new Exception("INTERR_SDK_BASE_SOCKET_006");
                    }

                    if (socketConnectionDetails != null)
                    {
                        _socketConnectionDetails = socketConnectionDetails;
                    }

                    _connecting = true;

                    OpenSocket();

                    Handshake();

                    StartListeningForInstructions();

                    // A zero heartbeat interval disables the timer; otherwise the first tick comes
                    // one interval after connecting and then repeats every interval.
                    if (_socketSettings.SocketHeartbeat.TotalSeconds > 0)
                    {
                        _timer = new Timer(Heartbeat, null, _socketSettings.SocketHeartbeat, _socketSettings.SocketHeartbeat);
                    }

                    // Fire event to let environment know we are connected.
                    OnConnect?.Invoke();

                    return cloudReturnResult;
                }
            }
            catch (Exception ex)
            {
                _logProvider.Trace(ex, MethodBase.GetCurrentMethod().Name, "Exception while establishing connection");

                DisconnectSocket();

                return ex.ToCloudReturnResult();
            }
            finally
            {
                // Cleared on every exit path, including the early return for an existing
                // connection.
                _connecting = false;

                _logProvider.Info("Connecting set to false", nameof(Connect));
            }
        }

        /// <summary>
        /// Each object becomes one message: its JSON followed by the splitter, encoded as UTF-8.
        /// Returns silently when the socket is not open; write exceptions propagate to the caller.
        /// </summary>
        public void WriteToSslStream<T>(T objectToWrite)
        {
            lock (_streamWriteLock)
            {
                if (!_socketOpened || _sslStream == null)
                {
                    return;
                }

                var json = JsonConvert.SerializeObject(objectToWrite);

                var bytes = _utf8Encoder.GetBytes(json + _socketSettings.SocketTransmissionSplitter);

                _sslStream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// The open check comes first, so ids are not validated while disconnected. Missing
        /// ClientId or EntityId throws, and a provider that declines the activity means nothing is
        /// sent. The caller's activityTransmissionDetails is changed in place with the compressed
        /// activity before it is written.
        /// </summary>
        public void BroadcastActivity<T>(T activity, ActivityTransmissionDetails activityTransmissionDetails, IActivityProvider<T> activityProvider)
        {
            if (!_socketOpened || _sslStream == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(activityTransmissionDetails.ClientId) || string.IsNullOrWhiteSpace(activityTransmissionDetails.EntityId))
            {
                throw new Exception("INTERR_SDK_BASE_SOCKET_007");
            }

            if (!activityProvider.CanSendActivity(activity))
            {
                return;
            }

            // Modify activity transmission object with latest set of data 
            activityTransmissionDetails.ProgressContainers = activityProvider.CompressActivity(activity);

            WriteToSslStream(activityTransmissionDetails);
        }

        /// <summary>
        /// Public teardown; unlike the failure paths inside Connect, it raises OnDisconnect.
        /// </summary>
        public void Disconnect()
        {
            DisconnectSocket(true);
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread. Ticks after teardown only log. A failed
        /// write disconnects with OnDisconnect, which also disposes this timer, and the in-progress
        /// flag is cleared on every path.
        /// </summary>
        private void Heartbeat(object state)
        {
            try
            {
                lock (_socketHeartbeatSyncRoot)
                {
                    if (_socketHeartbeatInProgress)
                    {
                        return;
                    }

                    _socketHeartbeatInProgress = true;
                }

                if (_handshakeTransmissionDetails == null || !_socketOpened)
                {
                    _logProvider.Info($"Heartbeat Ticked but there is no transmission details or socket is already closed.", nameof(Heartbeat));

                    lock (_socketHeartbeatSyncRoot)
                    {
                        _socketHeartbeatInProgress = false;
                    }

                    return;
                }

                _logProvider.Info($"Sending Heartbeat", nameof(Heartbeat));

                var clientHeartbeat = new HeartbeatDetails(_handshakeTransmissionDetails.ConsumerType)
                {
                    MessageType = Sdk.Contracts.Enums.Socket.Transmission.MessageType.Heartbeat,
                    ClientId = _handshakeTransmissionDetails.ClientId
                };

                WriteToSslStream(clientHeartbeat);

                lock (_socketHeartbeatSyncRoot)
                {
                    _socketHeartbeatInProgress = false;
                }
            }
            catch (Exception ex)
            {
                _logProvider.Trace(ex, _logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));

                Disconnect();

                lock (_socketHeartbeatSyncRoot)
                {
                    _socketHeartbeatInProgress = false;
                }
            }
        }
    }
}
