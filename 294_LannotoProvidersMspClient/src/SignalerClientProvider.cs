/*
 * Keeps a TLS socket open to a signaler server. It sends handshake, heartbeat, acknowledgement and
 * activity messages, and turns the instructions the server pushes back into DataReceivedHandler
 * events. Connect opens the socket, Handshake identifies the agent and fetches the key that
 * instruction signatures are checked against, and StartListeningAsync starts a background reader
 * that splits incoming text on the transmission splitter and queues each new instruction. A second
 * background loop takes instructions off that queue, drops those whose RSA signature does not
 * verify, and raises the event for the rest on thread-pool threads. The constructor starts that
 * loop and the timer restarts it whenever it has stopped. Each outgoing message is one JSON object
 * followed by the splitter, written under streamWriteLock, which also guards opening and closing
 * the stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Timers;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.Compression;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.Queues;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Providers.MspClient.Helpers;
using Lannoto.Providers.MspClient.Mappers;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Instructions;
using WelleRix.Contracts.Dto.PublicApi.Instructions;
using Newtonsoft.Json;
using JsonSerializer = Lannoto.Base.Utilities.DataSerializers.JsonSerializer;
using Timer = System.Timers.Timer;
using IProviderFactory = Lannoto.Contracts.Interfaces.IProviderFactory;

namespace Lannoto.Providers.MspClient
{
    /// <summary>
    /// Shared state is touched from several threads: the caller, the listening loop, the
    /// instruction-handling loop, timer callbacks and the per-instruction handler threads. The lock
    /// objects below keep the socket, the queues and the activity state consistent across them.
    /// </summary>
    public class SignalerClientProvider : ISignalerClientProvider
    {
        private readonly IProviderFactory providerFactory;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Replaced on each successful Connect and set to null by Disconnect; only swapped while
        /// streamWriteLock is held.
        /// </summary>
        private TcpClient tcpClient;
        /// <summary>
        /// TLS stream wrapped around tcpClient's network stream; every read and write of the
        /// protocol goes through it, and it is null whenever the socket is closed.
        /// </summary>
        private SslStream serverStream;
        private readonly UTF8Encoding utf8Encoder = new UTF8Encoding();
        /// <summary>
        /// Set inside the handling loop itself and cleared when that loop exits, so the timer can
        /// tell whether a new loop has to be started.
        /// </summary>
        private bool instructionHandlingActive;
        private readonly JsonSerializer jsonSerializer = new JsonSerializer();
        /// <summary>
        /// Instructions waiting to be validated and dispatched. Dequeue blocks until an item
        /// arrives, and the handling loop treats a null result as the queue having been closed by
        /// Stop.
        /// </summary>
        private readonly AdvancedBlockingQueue<PendingInstruction> pendingInstructions = new AdvancedBlockingQueue<PendingInstruction>();
        /// <summary>
        /// Bounded history of recently accepted instructions, capped at
        /// LastNumberOfInstructionsToSave. It catches a repeated instruction ID even after that
        /// instruction has already left pendingInstructions.
        /// </summary>
        private readonly Queue<InstructionBrief> latestInstructions = new Queue<InstructionBrief>();
        /// <summary>
        /// Limits how many DataReceivedHandler invocations run at once to
        /// SignalerMaxConcurrentAgentCalls.
        /// </summary>
        private readonly Semaphore agentCallsPool;
        /// <summary>
        /// Serializes every write to serverStream with Connect and Disconnect, so two messages
        /// never interleave their bytes and no writer sees a half-built or half-closed stream.
        /// </summary>
        private readonly object streamWriteLock = new object();
        private DateTime lastProgressSent;
        /// <summary>
        /// Last progress list that was actually sent. SendActivity compares against it to decide
        /// whether anything changed, and it is also passed to the backup settings download after a
        /// handshake.
        /// </summary>
        private List<ProgressContainer> lastProgress = new List<ProgressContainer>();
        private readonly object activityLock = new object();
        private readonly Timer timer;
        /// <summary>
        /// Counter used to prefix queued instruction names as "sequence_instructionId". It is
        /// restored from the last file name found on disk at start-up and reset to 0 once the
        /// pending queue has drained.
        /// </summary>
        private long sequenceNumber;
        /// <summary>
        /// Base64 text of an XML RSA public key used to verify instruction signatures. It is
        /// cleared on Disconnect and fetched again lazily by InstructionValid or on the next
        /// Handshake.
        /// </summary>
        private string instructionPublicKey;
        /// <summary>
        /// Starts as a plain exception so the first comparison in SendActivity has a message to
        /// compare against.
        /// </summary>
        private Exception lastActivityException = new Exception();

        public SignalerClientProvider(IProviderFactory providerFactory, ILogProvider logProvider)
        {
            // A missing factory is fatal because every address, credential and folder comes from
            // it.
            if (providerFactory == null)
            {
                throw new ArgumentNullException("providerFactory");
            }

            if (logProvider == null)
            {
                this.logProvider = new BlankLogProvider();
            }

            this.providerFactory = providerFactory;
            this.logProvider = logProvider;

            // Created with an initial count of 0 and then released up to the maximum, so the pool
            // starts with SignalerMaxConcurrentAgentCalls free slots.
            agentCallsPool = new Semaphore(0, Settings.SignalerMaxConcurrentAgentCalls);
            agentCallsPool.Release(Settings.SignalerMaxConcurrentAgentCalls);

            // Each tick calls HandlePendingInstructionsAsync, which restarts the instruction loop
            // only if it is not already running.
            timer = new Timer(Settings.SignalerClientProviderMainTimer) { Enabled = false };
            timer.Elapsed += TimerElapsedEvent;
            timer.Start();

            // Reloading instructions saved on disk before starting the handler lets instructions
            // left over from an earlier run be dispatched first, and it restores sequenceNumber.
            GetPendingInstructionsFromDisk();
            HandlePendingInstructionsAsync();
        }

        public bool Listening { get; private set; }

        public bool SocketOpened { get; private set; }

        public int ActiveMode { get; set; }

        /// <summary>
        /// The base URL for the signaler service is used both as the TCP host name and as the TLS
        /// target host in Connect; the API key pair returned alongside it is not used.
        /// </summary>
        private string GetSignalerAddress()
        {
            WelleRix.Contracts.Dto.RulesOfEngagement.ApiKeyPair apiKeyPair;
            return providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.LannotoCmcMspService, out apiKeyPair);
        }

        /// <summary>
        /// Opens the TCP and TLS connection only when no socket is open, the agent has
        /// authentication details and an ID, and the portal is allowed. If any of these is missing
        /// it returns without connecting. Any failure closes whatever was opened and is rethrown
        /// wrapped with ALTERR_SIGNALERPROVIDER_001.
        /// </summary>
        public void Connect()
        {
            try
            {
                Log(
                    MethodBase.GetCurrentMethod().Name,
                    "Connecting",
                    null);
                if (!SocketOpened)
                {
                    if (providerFactory.MspProvider.AgentAuthenticationDetails != null
                        && !string.IsNullOrEmpty(providerFactory.MspProvider.AgentId))
                    {
                        if (providerFactory.MspProvider.PortalIsAllowed())
                        {
                            Log(
                                MethodBase.GetCurrentMethod().Name,
                                "Portal allowed",
                                null);
                            // Holding the write lock while tcpClient and serverStream are replaced
                            // keeps Handshake, Heartbeat and other writers from using the stream
                            // before it is authenticated.
                            lock (streamWriteLock)
                            {
                                Log(
                                    MethodBase.GetCurrentMethod().Name,
                                    "Lock aquired",
                                    null);
                                tcpClient = new TcpClient();
                                var asyncResult = tcpClient.BeginConnect(
                                    GetSignalerAddress(),
                                    providerFactory.CmcRuleProvider.GetSignalerPort(),
                                    null,
                                    null);
                                Log(
                                    MethodBase.GetCurrentMethod().Name,
                                    "Begin connect",
                                    null);
                                // BeginConnect plus a bounded wait gives the connect a timeout of
                                // MspSignalerConnectionTimeout milliseconds. On timeout the thrown
                                // error lands in the catch below, which disconnects and rethrows.
                                if (
                                    !asyncResult.AsyncWaitHandle.WaitOne(
                                        TimeSpan.FromMilliseconds(Settings.MspSignalerConnectionTimeout)))
                                {
                                    Log(
                                        MethodBase.GetCurrentMethod().Name,
                                        "Connect timeout",
                                        null);
                                    throw new Exception("ALTERR_SIGNALERPROVIDER_004");
                                }
                                tcpClient.EndConnect(asyncResult);
                                Log(
                                    MethodBase.GetCurrentMethod().Name,
                                    "TCP Client connection opened",
                                    null);

                                // The false argument means closing the SslStream does not close
                                // the inner network stream on its own; Disconnect closes tcpClient
                                // separately.
                                serverStream = new SslStream(tcpClient.GetStream(), false);
                                Log(
                                    MethodBase.GetCurrentMethod().Name,
                                    "Server stream retrieved",
                                    null);

                                // SslProtocols.None lets the operating system pick the TLS
                                // version. The true argument turns on certificate revocation
                                // checking, and no client certificates are sent.
                                asyncResult = serverStream.BeginAuthenticateAsClient(
                                    GetSignalerAddress(),
                                    null,
                                    SslProtocols.None,
                                    true,
                                    null,
                                    null);
                                // The TLS handshake gets the same timeout as the TCP connect.
                                if (!asyncResult.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(Settings.MspSignalerConnectionTimeout)))
                                {
                                    Log(
                                        MethodBase.GetCurrentMethod().Name,
                                        "Authenticate timeout",
                                        null);
                                    throw new Exception("ALTERR_SIGNALERPROVIDER_005");
                                }

                                serverStream.EndAuthenticateAsClient(asyncResult);
                                Log(
                                    MethodBase.GetCurrentMethod().Name,
                                    "Server Stream Authenticated",
                                    null);
                            }
                            Log(
                                MethodBase.GetCurrentMethod().Name,
                                "Lock released",
                                null);

                            // Only set after both the connect and the TLS authentication have
                            // succeeded, so every other method that checks SocketOpened can rely
                            // on an authenticated stream.
                            SocketOpened = true;

                            Log(
                                MethodBase.GetCurrentMethod().Name,
                                "Connect OK",
                                null);
                        }
                        else
                        {
                            Log(
                                MethodBase.GetCurrentMethod().Name,
                                "Portal not allowed",
                                null);
                        }
                    }
                }
                else
                {
                    Log(
                        MethodBase.GetCurrentMethod().Name,
                        "Socket already open",
                        null);
                }
            }
            catch (Exception ex)
            {
                Log(
                    MethodBase.GetCurrentMethod().Name,
                    "Failed to connect",
                    ex);

                Disconnect();
                throw new Exception("ALTERR_SIGNALERPROVIDER_001", ex);
            }
        }

        /// <summary>
        /// Sends the agent ID, JSON web token and entity ID as the first message on an open socket,
        /// then loads the instruction public key and triggers the backup settings download. A
        /// missing ID or missing credentials, or any write failure, disconnects and rethrows as
        /// ALTERR_SIGNALERPROVIDER_002.
        /// </summary>
        public void Handshake()
        {
            try
            {
                if (SocketOpened)
                {
                    if (string.IsNullOrEmpty(providerFactory.MspProvider.AgentId))
                    {
                        Log(
                            MethodBase.GetCurrentMethod().Name,
                            "Cannot send a handshake packet without an Agent ID",
                            null);
                        throw new Exception("ALTERR_SIGNALERPROVIDER_002");
                    }

                    if (providerFactory.MspProvider.AgentAuthenticationDetails == null)
                    {
                        Log(
                            MethodBase.GetCurrentMethod().Name,
                            "Cannot send a handshake packet without an Authentication Details",
                            null);
                        throw new Exception("ALTERR_SIGNALERPROVIDER_002");
                    }

                    Log(
                        MethodBase.GetCurrentMethod().Name,
                        "Sending handshake",
                        null);
                    lock (streamWriteLock)
                    {
                        Log(
                            MethodBase.GetCurrentMethod().Name,
                            "Lock aquired",
                            null);

                        var handshakeDatum = new HandshakeDatum
                                                 {
                                                     ClientId =
                                                         providerFactory.MspProvider
                                                         .AgentId,
                                                     AuthToken =
                                                         providerFactory.MspProvider
                                                         .AgentAuthenticationDetails
                                                         .JsonWebToken,
                                                     EntityId =
                                                         providerFactory.MspProvider
                                                         .AgentAuthenticationDetails
                                                         .EntityId
                                                 };
                        // Wire format shared by every outgoing message: the object as JSON,
                        // followed by the transmission splitter, encoded as UTF-8.
                        var json = JsonConvert.SerializeObject(handshakeDatum);
                        var data =
                            utf8Encoder.GetBytes(json + Settings.SignalerTransmissionSplitter);
                        serverStream.Write(data, 0, data.Length);
                    }

                    Log(
                        MethodBase.GetCurrentMethod().Name,
                        "Lock released",
                        null);

                    Log(
                        MethodBase.GetCurrentMethod().Name,
                        "Handshake sent",
                        null);

                    // Fetched here so signature checks in the handling loop do not have to fetch
                    // it; InstructionValid still fetches it if it is empty.
                    instructionPublicKey = providerFactory.MspProvider.GetInstructionPublicKey();
                    HandleDownloadingAndApplyingBackupSettings();
                }
                else
                {
                    Log(
                        MethodBase.GetCurrentMethod().Name,
                        "Socket already open",
                        null);
                }
            }
            catch (Exception ex)
            {
                Log(
                    MethodBase.GetCurrentMethod().Name,
                    "Failed to send handshake",
                    ex);

                Disconnect();
                throw new Exception("ALTERR_SIGNALERPROVIDER_002", ex);
            }
        }

        /// <summary>
        /// Errors from the configuration provider are only logged, so a failed download does not
        /// undo a handshake that already succeeded.
        /// </summary>
        public void HandleDownloadingAndApplyingBackupSettings()
        {
            try
            {
                providerFactory.MspConfigurationProvider.DownloadAndApplyBackupSettings(lastProgress);
            }
            catch (Exception ex)
            {
                Log(
                    MethodBase.GetCurrentMethod().Name,
                    "Failed to Handle Downloading and Applying Backup Settings",
                    ex);
            }
        }

        /// <summary>
        /// Sends a message that carries only the agent ID. When no socket is open it does nothing.
        /// A write failure disconnects and rethrows as ALTERR_SIGNALERPROVIDER_002.
        /// </summary>
        public void Heartbeat()
        {
            try
            {
                if (SocketOpened)
                {
                    if (string.IsNullOrEmpty(providerFactory.MspProvider.AgentId))
                    {
                        Log(
                            MethodBase.GetCurrentMethod().Name,
                            "Cannot send a heartbeat packet without an Agent ID",
                            null);
                        throw new Exception("ALTERR_SIGNALERPROVIDER_002");
                    }

                    lock (streamWriteLock)
                    {
                        var heartbeatDatum = new HeartbeatDatum
                                                 {
                                                     ClientId = providerFactory.MspProvider.AgentId
                                                 };
                        var json = JsonConvert.SerializeObject(heartbeatDatum);
                        var data =
                            utf8Encoder.GetBytes(json + Settings.SignalerTransmissionSplitter);
                        serverStream.Write(data, 0, data.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(
                    MethodBase.GetCurrentMethod().Name,
                    "Failed to send heartbeat",
                    ex);

                Disconnect();
                throw new Exception("ALTERR_SIGNALERPROVIDER_002", ex);
            }
        }

        /// <summary>
        /// Starts at most one reader; a second call does nothing while Listening is true.
        /// Disconnect clears Listening, so after a reconnect this can be called again.
        /// </summary>
        public void StartListeningAsync()
        {
            if (!Listening && SocketOpened)
            {
                Listening = true;
                Action action = () =>
                    {
                        // Each pass collects one transmission, reading chunks until the text
                        // gathered so far ends with the splitter. A single transmission may
                        // therefore hold several messages, which SaveInstructions separates.
                        while (true)
                        {
                            try
                            {
                                var chunk = new byte[Settings.SignalerTransferBufferSizeBytes];
                                var sb = new StringBuilder();
                                do
                                {
                                    var bytesRead =
                                        serverStream.Read(
                                            chunk,
                                            0,
                                            Settings.SignalerTransferBufferSizeBytes);
                                    sb.Append(utf8Encoder.GetString(chunk, 0, bytesRead));
                                    // A read of zero bytes means the server closed the connection.
                                    // The exception it raises goes to the catch below, which
                                    // disconnects and ends this loop.
                                    if (bytesRead == 0)
                                    {
                                        Log(
                                            MethodBase.GetCurrentMethod().Name,
                                            "No data available - Socket closed from server",
                                            null);
                                        throw new Exception(
                                            "ALTERR_SIGNALERPROVIDER_003");
                                    }
                                }
                                while (!sb.ToString().EndsWith(Settings.SignalerTransmissionSplitter));

                                SaveInstructions(sb.ToString());
                            }
                            catch (Exception e)
                            {
                                Log(
                                    MethodBase.GetCurrentMethod().Name,
                                    "Socket Exception",
                                    e);

                                // After Disconnect the loop exits for good; listening resumes only
                                // through a new StartListeningAsync call once a socket is open
                                // again.
                                Disconnect();
                                break;
                            }
                            Thread.Sleep(10);
                        }
                    };
                // The delegate's asynchronous invocation runs the loop on a thread-pool thread,
                // and EndInvoke is passed as the completion callback.
                action.BeginInvoke(action.EndInvoke, null);
            }
        }

        /// <summary>
        /// Splits one transmission on the splitter, drops empty pieces, and handles each piece as a
        /// separate instruction. A piece that fails to parse or process is logged and skipped
        /// without affecting the others.
        /// </summary>
        private void SaveInstructions(string data)
        {
            var tokens = data.Split(
                new[] { Settings.SignalerTransmissionSplitter },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (var token in tokens)
            {
                try
                {
                    lock (pendingInstructions)
                    {
                        var instructionDatum =
                            JsonConvert.DeserializeObject<InstructionBrief>(token);

                        // An instruction with no protocol version is accepted. One whose version
                        // is set but differs from the product version is ignored and is not
                        // acknowledged.
                        if (!string.IsNullOrEmpty(instructionDatum.ProtocolVersion)
                            && instructionDatum.ProtocolVersion
                            != providerFactory.ProductVersion)
                        {
                            Log(
                                MethodBase.GetCurrentMethod().Name,
                                "Instruction Protocol Version does not match. Instruction ignored",
                                null);
                            continue;
                        }

                        // Once the queue has drained, numbering starts again. For example, with an
                        // empty queue and sequenceNumber at 7, the counter drops to 0 and the next
                        // instruction is named "1_<id>".
                        if (pendingInstructions.CurrentCount == 0 && sequenceNumber > 0)
                        {
                            sequenceNumber = 0;
                        }

                        lock (latestInstructions)
                        {
                            // The counter is incremented even when the instruction turns out to be
                            // a duplicate, so sequence numbers can have gaps.
                            sequenceNumber++;
                            // An instruction is new only if its ID, compared case-insensitively,
                            // is neither still pending nor in the recent history. Duplicates are
                            // logged and are not acknowledged again.
                            if (
                                !pendingInstructions.QueuedItems.Any(
                                    x =>
                                    x.Instruction.InstructionId.Equals(
                                        instructionDatum.InstructionId,
                                        StringComparison.OrdinalIgnoreCase))
                                && !latestInstructions.Any(
                                    y =>
                                    y.InstructionId.Equals(
                                        instructionDatum.InstructionId,
                                        StringComparison.OrdinalIgnoreCase)))
                            {
                                // Dropping the oldest entry first keeps the history at
                                // LastNumberOfInstructionsToSave entries.
                                if (latestInstructions.Count == Settings.LastNumberOfInstructionsToSave)
                                {
                                    latestInstructions.Dequeue();
                                }
                                if (!latestInstructions.Any(
                                    x =>
                                    x.InstructionId.Equals(
                                        instructionDatum.InstructionId,
                                        StringComparison.OrdinalIgnoreCase)))
                                {
                                    latestInstructions.Enqueue(instructionDatum);
                                }
                                pendingInstructions.Enqueue(
                                    new PendingInstruction
                                        {
                                            SequenceName =
                                                sequenceNumber + "_"
                                                + instructionDatum.InstructionId,
                                            Instruction = instructionDatum
                                        });
                                var acknowledgeInstructionDatum =
                                    new AcknowledgeInstructionDatum
                                        {
                                            ClientId =
                                                providerFactory.MspProvider.AgentId,
                                            InstructionId =
                                                instructionDatum.InstructionId,
                                            Processed = true
                                        };
                                // The acknowledgement is sent as soon as the instruction is
                                // queued, before it has been validated or dispatched. This call
                                // takes streamWriteLock while pendingInstructions and
                                // latestInstructions are still locked.
                                AcknowledgeInstruction(acknowledgeInstructionDatum);
                            }
                            else
                            {
                                Log(
                                    MethodBase.GetCurrentMethod().Name,
                                    "Instruction ID: " + instructionDatum.InstructionId
                                    + " has already been saved",
                                    null);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Log(
                        MethodBase.GetCurrentMethod().Name,
                        "Received data could not be processed as an instruction",
                        exception);
                }
            }
        }

        /// <summary>
        /// Sends an acknowledgement only while a socket is open. Unlike the other senders, a
        /// failure here is only logged and does not disconnect.
        /// </summary>
        public void AcknowledgeInstruction(AcknowledgeInstructionDatum acknowledgeInstruction)
        {
            try
            {
                if (SocketOpened)
                {
                    lock (streamWriteLock)
                    {
                        var json = JsonConvert.SerializeObject(acknowledgeInstruction);
                        var data =
                            utf8Encoder.GetBytes(json + Settings.SignalerTransmissionSplitter);
                        serverStream.Write(data, 0, data.Length);
                    }
                }
                else
                {
                    Log(
                        MethodBase.GetCurrentMethod().Name,
                        "Could not send ACK - Socket is not connected",
                        null);
                }
            }
            catch (Exception ex)
            {
                Log(
                    MethodBase.GetCurrentMethod().Name,
                    "Instruction ID: " + acknowledgeInstruction.InstructionId
                    + " could not be acknowledged",
                    ex);
            }
        }

        /// <summary>
        /// Sends agent progress only when the socket is open, ActiveMode is positive, credentials
        /// and an agent ID exist, and the list is non-empty. activityLock makes concurrent calls
        /// run one at a time.
        /// </summary>
        public void SendActivity(List<ProgressContainer> progress)
        {
            lock (activityLock)
            {
                try
                {
                    if (SocketOpened && ActiveMode > 0
                        && providerFactory.MspProvider.AgentAuthenticationDetails != null
                        && !string.IsNullOrEmpty(providerFactory.MspProvider.AgentId)
                        && progress != null && progress.Any())
                    {
                        // Changed progress is mapped, serialized, compressed and sent in full, and
                        // it becomes the new baseline for later comparisons.
                        if (ActivityHelper.ChangesDetected(progress, lastProgress))
                        {
                            lock (streamWriteLock)
                            {
                                lastProgress = progress;

                                var activityDatum = new ActivityDatum
                                                        {
                                                            ClientId =
                                                                providerFactory.MspProvider
                                                                .AgentId,
                                                            ProgressContainers =
                                                                CompressionUtilities.Compress(
                                                                    JsonConvert
                                                                    .SerializeObject(
                                                                        ActivityMapper
                                                                        .ProgressContainer(
                                                                            progress)),
                                                                    utf8Encoder),
                                                            EntityId =
                                                                providerFactory.MspProvider
                                                                .AgentAuthenticationDetails
                                                                .EntityId
                                                        };
                                var json = JsonConvert.SerializeObject(activityDatum);
                                var data =
                                    utf8Encoder.GetBytes(
                                        json + Settings.SignalerTransmissionSplitter);
                                serverStream.Write(data, 0, data.Length);
                                lastProgressSent = DateTime.Now;
                            }
                        }
                        else
                        {
                            // Unchanged progress sends a message with no progress containers, but
                            // only once more than ActivityInProgressSeconds have passed since the
                            // last send. For example, with that setting at 30 and the last send 31
                            // seconds ago, one such message goes out and resets the clock.
                            if (DateTime.Now.Subtract(lastProgressSent).TotalSeconds > Settings.ActivityInProgressSeconds)
                            {
                                lock (streamWriteLock)
                                {
                                    var activityDatum = new ActivityDatum
                                                            {
                                                                ClientId =
                                                                    providerFactory
                                                                    .MspProvider.AgentId,
                                                                ProgressContainers = null,
                                                                EntityId =
                                                                    providerFactory
                                                                    .MspProvider
                                                                    .AgentAuthenticationDetails
                                                                    .EntityId
                                                            };
                                    var json = JsonConvert.SerializeObject(activityDatum);

                                    var data =
                                        utf8Encoder.GetBytes(
                                            json + Settings.SignalerTransmissionSplitter);
                                    serverStream.Write(data, 0, data.Length);
                                    lastProgressSent = DateTime.Now;
                                }                                
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    //Repeated errors with the same message are only logged once
                    if (lastActivityException.Message != ex.Message)
                    {
                        lastActivityException = ex;
                        Log(
                            MethodBase.GetCurrentMethod().Name,
                            "Progress could not be sent",
                            ex);
                    }
                }
            }
        }

        /// <summary>
        /// Closes the client and the TLS stream under the write lock, so no writer is mid-message.
        /// It then clears SocketOpened, Listening and the instruction key. It is safe to call
        /// repeatedly because each step checks for null.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                Log(
                    MethodBase.GetCurrentMethod().Name,
                    "Disconnecting socket",
                    null);
                lock (streamWriteLock)
                {
                    Log(
                        MethodBase.GetCurrentMethod().Name,
                        "Lock aquired",
                        null);
                    if (tcpClient != null)
                    {
                        // Closing the socket also makes a blocked Read in the listening loop fail,
                        // and that failure ends the loop.
                        tcpClient.Close();
                        tcpClient = null;
                    }

                    if (serverStream != null)
                    {
                        serverStream.Close();
                        serverStream.Dispose();
                        serverStream = null;
                    }

                    SocketOpened = false;
                    Listening = false;
                    instructionPublicKey = null;
                    Log(
                        MethodBase.GetCurrentMethod().Name,
                        "Disconnected ready",
                        null);
                }
                Log(
                    MethodBase.GetCurrentMethod().Name,
                    "Lock released",
                    null);
            }
            catch (Exception ex)
            {
                Log(
                    MethodBase.GetCurrentMethod().Name,
                    "Socket could not be disconnected",
                    ex);
            }
        }

        /// <summary>
        /// Shuts the provider down for good: it disconnects, disposes the timer so the handling
        /// loop is no longer restarted, and closes the pending queue so the running loop's Dequeue
        /// returns null and the loop exits.
        /// </summary>
        public void Stop()
        {
            Log(
                MethodBase.GetCurrentMethod().Name,
                "Stopping Signaler Client Provider",
                null);
            Disconnect();
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
            }
            pendingInstructions?.Close();
            Log(
                MethodBase.GetCurrentMethod().Name,
                "Signaler Client Provider Stopped",
                null);
        }

        public event EventHandler<DataEventArgs> DataReceivedHandler;
        /// <summary>
        /// Called on a thread-pool thread for each dispatched instruction, so subscribers may be
        /// invoked concurrently, up to the semaphore limit.
        /// </summary>
        protected virtual void OnDataReceived(DataEventArgs e)
        {
            if (DataReceivedHandler == null)
            {
                return;
            }
            DataReceivedHandler(this, e);
        }

        /// <summary>
        /// Rebuilds the pending queue from "*.dat" files in the instructions folder. The files are
        /// ordered by name as text, and the numeric prefix of the last name seeds sequenceNumber.
        /// For example, "12_abc.dat" gives 12. A file that cannot be read is logged and skipped.
        /// </summary>
        private void GetPendingInstructionsFromDisk()
        {
            try
            {
                var instructionFiles =
                    Lannoto.Base.IO.FolderSearch.GetFilePattern(
                        providerFactory.ProfileFolderProvider.MspFolderInstructions,
                        "*.dat");
                instructionFiles = instructionFiles.OrderBy(x => x.ToString());
                var enumerable = instructionFiles as IList<string> ?? instructionFiles.ToList();

                var lastItemSaved = enumerable.LastOrDefault();
                if (lastItemSaved != null)
                {
                    try
                    {
                        var seqNum = System.IO.Path.GetFileNameWithoutExtension(lastItemSaved);
                        if (!string.IsNullOrEmpty(seqNum))
                        {
                            // The text before the first underscore is parsed as the counter. If it
                            // is not a number, the catch below logs the error and sequenceNumber
                            // keeps its current value.
                            sequenceNumber = Convert.ToInt64(seqNum.Split('_')[0]);
                        }
                        else
                        {
                            Log(
                                MethodBase.GetCurrentMethod().Name,
                                "Last Instruction filename could not be retrieved - Reverting Sequence Number to 0",
                                null);
                        }

                    }
                    catch (Exception ex)
                    {
                        Log(
                            MethodBase.GetCurrentMethod().Name,
                            "Failed to convert Sequence Number - Reverting to 0",
                            ex);
                    }
                }

                foreach (var instructionFile in enumerable)
                {
                    try
                    {
                        var finalName = Paths.Combine(
                            providerFactory.ProfileFolderProvider.MspFolderInstructions,
                            instructionFile);
                        var instructionDatum =
                            jsonSerializer.DeserializeFromDisk<InstructionBrief>(finalName);
                        var instructionNumber =
                            System.IO.Path.GetFileNameWithoutExtension(instructionFile);
                        if (!string.IsNullOrEmpty(instructionNumber))
                        {
                            // The file name without its extension becomes the SequenceName, so the
                            // handling loop can delete the same ".dat" file once it dispatches the
                            // instruction.
                            pendingInstructions.Enqueue(
                                new PendingInstruction
                                    {
                                        SequenceName = instructionNumber,
                                        Instruction = instructionDatum
                                    });
                        }
                        else
                        {
                            Log(
                                MethodBase.GetCurrentMethod().Name,
                                "Instruction: " + instructionDatum.InstructionId
                                + " filename without extension does not exist",
                                null);
                        }
                        FileOp.SafeDelete(
                            Paths.Combine(
                                providerFactory.ProfileFolderProvider.MspFolderInstructions,
                                instructionFile + ".json"));
                    }
                    catch (Exception ex)
                    {
                        Log(
                            MethodBase.GetCurrentMethod().Name,
                            "Could not retrieve Pending Instruction: " + instructionFile,
                            ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(
                    MethodBase.GetCurrentMethod().Name,
                    "Failed to retrieve pending instructions from disk",
                    ex);
            }
        }

        /// <summary>
        /// Serializes the signed view of the instruction to JSON, loads the RSA public key from
        /// base64-encoded XML, and checks the base64 signature over the UTF-8 bytes with SHA-512.
        /// Any exception along the way, such as bad base64, bad XML or a bad key, counts as an
        /// invalid signature.
        /// </summary>
        private bool InstructionVerified(SignedInstructionBrief signedInstruction, string signedData)
        {
            try
            {
                var jsonedSignedInstruction = JsonConvert.SerializeObject(signedInstruction);
                var instructionPublicKeyInBytes = Convert.FromBase64String(instructionPublicKey);
                var instructionPublicKeyInXmlString =
                    Encoding.UTF8.GetString(instructionPublicKeyInBytes);
                var checkData = new RSACryptoServiceProvider();
                checkData.FromXmlString(instructionPublicKeyInXmlString);
                return checkData.VerifyData(
                    Encoding.UTF8.GetBytes(jsonedSignedInstruction),
                    "SHA512",
                    Convert.FromBase64String(signedData));
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// An instruction counts as valid only if it carries a signature and a public key is
        /// available, fetched again here if it was cleared, and the signature verifies.
        /// </summary>
        private bool InstructionValid(InstructionBrief instruction)
        {
            if (string.IsNullOrEmpty(instruction.Signature))
            {
                return false;
            }
            if (string.IsNullOrEmpty(instructionPublicKey))
            {
                instructionPublicKey = providerFactory.MspProvider.GetInstructionPublicKey();
                if (string.IsNullOrEmpty(instructionPublicKey))
                {
                    return false;
                }
            }
            // The instruction is round-tripped through JSON to get a separate copy before it is
            // mapped to the signed form, so the mapping never touches the queued object.
            var sigInstruction = SignedInstructionMapper.Map(
                JsonConvert.DeserializeObject<InstructionBrief>(
                    JsonConvert.SerializeObject(instruction)));
            return InstructionVerified(sigInstruction, instruction.Signature);
        }

        /// <summary>
        /// Starts the single consumer of pendingInstructions unless one is already running. The
        /// loop validates each instruction and hands valid ones to a thread-pool action that raises
        /// DataReceivedHandler, then moves on without waiting for that handler to finish.
        /// </summary>
        private void HandlePendingInstructionsAsync()
        {
            if (!instructionHandlingActive)
            {
                Action action = () =>
                {
                    instructionHandlingActive = true;
                    while (true)
                    {
                        try
                        {
                                var pendingInstruction = pendingInstructions.Dequeue();
                            if (pendingInstruction == null)
                            {
                                Log(
                                    MethodBase.GetCurrentMethod().Name,
                                    "Pending Instructions Blocking Queue Closed",
                                    null);
                                // Clearing the flag lets a later timer tick start a new loop; once
                                // Stop has closed the queue, such a loop would end again at the
                                // first Dequeue.
                                instructionHandlingActive = false;
                                break;
                            }

                            if (!InstructionValid(pendingInstruction.Instruction))
                            {
                                Log(
                                    MethodBase.GetCurrentMethod().Name,
                                    "Instruction ID: " + pendingInstruction.Instruction.InstructionId
                                    + " has no valid signature. Instruction ignored",
                                    null);
                                // Skipping here also skips the file deletion further down, so that
                                // instruction's ".dat" file is left in place.
                                continue;
                            }

                            Action fireInstructionAction = () =>
                            {
                                try
                                {
                                    // Blocks this handler thread until a slot is free, so at most
                                    // SignalerMaxConcurrentAgentCalls handlers run at once while
                                    // the loop keeps dispatching.
                                    agentCallsPool.WaitOne();
                                    OnDataReceived(
                                        new DataEventArgs
                                        {
                                            Id = pendingInstruction.Instruction.InstructionId,
                                            SenderId = pendingInstruction.Instruction.SenderId,
                                            SenderType =
                                                pendingInstruction.Instruction.SenderType,
                                            Payload = pendingInstruction.Instruction.Payload
                                        });
                                }
                                catch (Exception ex)
                                {
                                    Log(
                                        MethodBase.GetCurrentMethod().Name,
                                        "Instruction could not be fired",
                                        ex);
                                }
                                finally
                                {
                                    agentCallsPool.Release();
                                }
                            };
                            fireInstructionAction.BeginInvoke(
                                fireInstructionAction.EndInvoke,
                                null);

                            // The saved file is deleted as soon as the instruction is dispatched,
                            // without waiting for its handler to complete.
                            FileOp.SafeDelete(
                                    System.IO.Path.Combine(
                                        providerFactory.ProfileFolderProvider.MspFolderInstructions,
                                        pendingInstruction.SequenceName + ".dat"));
                        }
                        catch (Exception exception)
                        {
                            Log(
                                MethodBase.GetCurrentMethod().Name,
                                "Instruction Handler Exception",
                                exception);
                            // Any unexpected error ends this loop. The timer then starts a fresh
                            // one on its next tick, because the flag is now false.
                            instructionHandlingActive = false;
                            break;
                        }
                        Thread.Sleep(10);
                    }
                };
                action.BeginInvoke(action.EndInvoke, null);
            }
        }

        private void TimerElapsedEvent(object sender, ElapsedEventArgs args)
        {
            HandlePendingInstructionsAsync();
        }

        /// <summary>
        /// Writes a trace entry labelled with this type and the given method name, including the
        /// exception when there is one. When the process runs interactively, it also prints the
        /// text to the console.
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
            
            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }
    }
}
