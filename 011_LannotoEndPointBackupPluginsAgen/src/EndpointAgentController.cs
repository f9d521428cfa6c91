/*
 * Keeps an endpoint agent connected to its Endpoint Manager over a duplex net.tcp WCF channel and
 * applies the settings the manager pushes to it. Start loads the stored endpoint details and then
 * connects on a background thread. A successful connect sends discovery info, authenticates if the
 * endpoint is approved, starts a 30-second heartbeat and syncs unsent operation history. When the
 * channel closes or faults, a one-shot timer retries with a growing delay, and a second timer
 * aborts restores if the agent stays offline. Pushed settings are saved, which sets SAS tokens,
 * may abort jobs, restarts schedules and reports the outcome back.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Api.Epm;
using Lannoto.EndPointBackup.Contracts.Data.Manager;
using Lannoto.EndPointBackup.Contracts.Data.Results;
using Lannoto.EndPointBackup.Contracts.Exceptions;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Providers.Agent.Config;
using Lannoto.EndPointBackup.Providers.Certificate;
using Lannoto.EndPointBackup.Providers.Agent.UIFunctions;
using Lannoto.EndPointBackup.Providers.Agent.UIFunctions.JobTypes;
using Lannoto.EndPointBackup.Providers.ResultStore;
using Lannoto.Store.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace Lannoto.EndPointBackup.Plugins.Agent.Main
{
    using Constants = Lannoto.EndPointBackup.Common.Constants;

    /// <summary>
    /// Each instance holds one live manager connection and the connection state object handed out
    /// to callers. Connect attempts are serialized by connectToManagerLock, while timer callbacks
    /// and manager callbacks run on other threads.
    /// </summary>
    public class EndpointAgentController : IEndpointAgentController
    {
        /// <summary>
        /// Set in LoadEndpointSettings, so Start must run before any method that reads endpoint
        /// details through it.
        /// </summary>
        private EndpointDetailsProvider endpointDetailsProvider;
        private Timer heartbeatTimer;
        private Timer stopRestoresTimer;
        /// <summary>
        /// Guards replacing and disposing stopRestoresTimer, which both the disconnect handler and
        /// a successful connect touch.
        /// </summary>
        private readonly object stopRestoresTimerLock = new object();
        private Timer reconnectTimer;
        /// <summary>
        /// Guards reconnectTimer, which the disconnect handler, a failed connect and a successful
        /// connect all replace or dispose.
        /// </summary>
        private readonly object reconnectToManagerLock = new object();
        /// <summary>
        /// Zero means the next GetReconnectDelay call picks a fresh random delay; a manual connect
        /// or a successful connect resets it to zero.
        /// </summary>
        private TimeSpan reconnectDelay = TimeSpan.Zero;
        /// <summary>
        /// Upper bound in minutes on backoff growth: GetReconnectDelay stops adding steps once the
        /// delay reaches 60 minutes.
        /// </summary>
        private readonly int maxReconnectDelay = Convert.ToInt32(TimeSpan.FromMinutes(60).TotalMinutes);
        /// <summary>
        /// Static, so all controllers in the process draw the first reconnect delay from one
        /// generator.
        /// </summary>
        private static readonly Random random = new Random();
        /// <summary>
        /// Channel to the manager, replaced on every connect attempt; methods that send progress,
        /// heartbeats or history cast it to IClientChannel to check its state first.
        /// </summary>
        private IEndpointManagerService managerConnection;
        private readonly IResultStore resultStore;
        private readonly IUIFunctionsAgent uiFunctionsProvider;
        /// <summary>
        /// Set by Authenticate and passed with operation history sync; stays unset until an
        /// approved endpoint has authenticated.
        /// </summary>
        private AgentContext agentContext; 
        /// <summary>
        /// Sent to the manager in the next discovery info; only UpdateLatestSettingsLoadTime
        /// changes it.
        /// </summary>
        private DateTime latestSettingsLoadTime;
        /// <summary>
        /// Limits the heartbeat trace line to once per five minutes; it is set to null on
        /// disconnect and a new one is created when the heartbeat starts again.
        /// </summary>
        public Deadline heartbeatTraceDeadline = null;
        /// <summary>
        /// Exists only while a connect attempt is running inside connectToManagerLock, so Stop can
        /// cancel it; otherwise it is null.
        /// </summary>
        private CancellationTokenSource connectCancelSource = null;
        /// <summary>
        /// Set once a connection is fully established and reset on disconnect; UpdateSettings waits
        /// on it before saving pushed settings.
        /// </summary>
        private readonly ManualResetEventSlim connectedEvent = new ManualResetEventSlim();
        /// <summary>
        /// Built lazily on first discovery; its fixed parts are cached and its config-based parts
        /// are refreshed on each call.
        /// </summary>
        private EndpointDiscoveryInfo endpointDiscoveryInfo;
        private DuplexChannelFactory<IEndpointManagerService> duplexChannelFactory;

        /// <summary>
        /// One shared instance whose status drives connect skipping and disconnect handling, and
        /// which is returned as is by GetLatestEpmConnectionState.
        /// </summary>
        private readonly EpmConnectionState latestEpmConnectionState = new EpmConnectionState();
        public readonly object heartbeatDeadlineLock = new object();
        public readonly object connectToManagerLock = new object();

        public EndpointAgentController(IResultStore resultStore, IUIFunctionsAgent uiFunctionsProvider)
        {
            this.resultStore = resultStore;
            this.uiFunctionsProvider = uiFunctionsProvider;
            // Routes every status change on the shared state to the plugin's status event.
            latestEpmConnectionState.UpdateStatusEvent += MainPlugin.UpdateStatusEvent;
        }

        public void Start()
        {
            // Settings must load first: the connect path reads endpointDetailsProvider, which is
            // assigned here.
            LoadEndpointSettings();
            // Runs on the thread pool as a manual connect, which resets any backoff delay to zero.
            ConnectToEndpointManagerAsync(true);
        }

        public void Stop()
        {
            // Stops further heartbeats before the channel is torn down.
            heartbeatTimer?.Dispose();

            try
            {
                // Aborting the factory drops the channel it created; a failure is only traced so
                // the cancel below still runs.
                duplexChannelFactory?.Abort();
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to abort connection", e, this);
            }

            try
            {
                // Cancels a connect attempt that is in progress; when none is running the source
                // is null and nothing happens.
                connectCancelSource?.Cancel();
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to cancel cancellation token", e, this);
            }
        }

        /// <summary>
        /// Called when starting the main agent service.
        /// </summary>
        private void LoadEndpointSettings()
        {
            // Assigns the provider used by every later read of endpoint details.
            endpointDetailsProvider = EndpointDetailsProvider.GetInstance();
            try
            {
                EndpointDetails endpointSettings = endpointDetailsProvider.GetCurrentConfig();
                // An empty key is only traced; loading carries on and the connect path later
                // reports NotRegistered for it.
                if (!ValidateAccessKey(endpointSettings.AccessKey))
                {
                    Tracer.Warn("Invalid access key found: " + Utilities.MaskFirstLastCharacters(endpointSettings.AccessKey), this);
                }
                Tracer.Info("Loaded endpoint settings. Access key found: " + Utilities.MaskFirstLastCharacters(endpointSettings.AccessKey), this);
            }
            catch (Exception e)
            {
                // Reading the stored details failed, so the agent shows as not registered until
                // settings are provided.
                latestEpmConnectionState.SetNotRegistered();
                Tracer.Warn("Settings file not found.", e, this);
            }
        }

        private bool ValidateAccessKey(string accessKey)
        {
            // Only emptiness is checked here; whether the manager accepts the key is decided
            // during discovery.
            return !string.IsNullOrEmpty(accessKey);
        }

        /// <summary>
        /// Install new SSL certificate if needed, or throw exception if cert installation fails
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 DoSslCertificateCheck()
        {
            // The certificate is identified by this issuer name, the same one
            // CreateWcfChannelFactory uses to find the client certificate in the machine store.
            return CertificateTools.Install("lannoto-epb-agent", null, false);
        }

        private string GetPublicKey()
        {
            // May install a certificate as a side effect; a null result gives an empty public key
            // rather than an exception.
            X509Certificate2 cert = DoSslCertificateCheck();
            if (cert != null)
            {
                return cert.GetPublicKeyString();
            }

            Tracer.Warn("SSL certificate not found.", this);
            return "";
        }

        private EndpointDiscoveryInfo GetEndpointDiscoveryDetails()
        {
            // Public key, machine name, protocol version and agent version are computed only on
            // the first call and then reused.
            if (endpointDiscoveryInfo == null)
            {
                endpointDiscoveryInfo = new EndpointDiscoveryInfo
                {
                    PublicKey = GetPublicKey(),
                    MachineName = Utilities.GetMachineName(),
                    ProtocolVersion = Constants.AgentProtocolVersion
                };

                if (UiFunctionsProviderAgent.ConcurrentAgentMode)
                {
                    // In concurrent mode several agents share one machine, so the process id is
                    // appended to keep each agent's reported name distinct.
                    endpointDiscoveryInfo.MachineName += Utilities.GetProcessId();
                }

                endpointDiscoveryInfo.AgentVersion = Utilities.GetServiceVersion();
            }

            // The fields below are refreshed on every call so each discovery carries the latest
            // stored details and settings.
            endpointDiscoveryInfo.LatestSettingsLoadTime = latestSettingsLoadTime;

            EndpointDetails endpointDetailsConfig = endpointDetailsProvider.GetCurrentConfig();
            endpointDiscoveryInfo.AccessKey = endpointDetailsConfig.AccessKey;
            endpointDiscoveryInfo.GroupLabel = endpointDetailsConfig.GroupLabel;
            endpointDiscoveryInfo.AgentPassword = endpointDetailsConfig.AgentPassword;

            ConfigProvider configProvider = ConfigProvider.GetInstance();
            IEndpointSettings endpointSettings = configProvider.GetCurrentConfig();
            string endpointSettingsJson = configProvider.GetCurrentJsonConfig();
            // Without stored JSON settings the id, approval, realm, entity, disabled flag and hash
            // are not touched, so values from an earlier call stay in place.
            if (endpointSettingsJson != null)
            {
                endpointDiscoveryInfo.Id = endpointSettings.Id;
                endpointDiscoveryInfo.IsApproved = endpointSettings.IsApproved;
                endpointDiscoveryInfo.RealmId = endpointSettings.RealmId;
                endpointDiscoveryInfo.EntityId = endpointSettings.EntityId;
                endpointDiscoveryInfo.IsDisabled = endpointSettings.IsDisabled;
                // The hash is taken over the exact stored JSON text, so any change to that text
                // changes the hash sent.
                endpointDiscoveryInfo.SettingsHash = Utilities.GetMd5Hash(endpointSettingsJson);
            }

            return endpointDiscoveryInfo;
        }

        public void ConnectToEndpointManagerAsync(bool isManualConnect = false)
        {
            // Fire and forget: the caller does not wait, and a thrown error is only traced,
            // because retries are scheduled inside ConnectToEndpointManager.
            Task.Run(
                () =>
                {
                    try
                    {
                        // Passing false for isRegistering means a failed attempt schedules a
                        // reconnect timer instead of giving up.
                        ConnectToEndpointManager(false, isManualConnect);
                    }
                    catch (Exception e)
                    {
                        Tracer.Warn("Failed to connect to endpoint manager " + e.Message, this);
                    }
                });
        }

        private void AuthenticateAsync()
        {
            // Used when an endpoint becomes approved while connected; a failure falls back to a
            // full reconnect.
            Task.Run(
                () =>
                {
                    try
                    {
                        Authenticate();
                    }
                    catch (Exception e)
                    {
                        Tracer.Warn("Failed to authenticate this agent with the Endpoint Manager.", e, this);
                        // Starts a fresh connect, which authenticates again if the stored settings
                        // say the endpoint is approved.
                        ConnectToEndpointManagerAsync();
                    }
                });
        }

        private void Authenticate()
        {
            Tracer.Info("Sending agent authentication request...", this);
            // Needs managerConnection to be an open channel from a completed discovery.
            ServiceReturnResult<AgentContext> result = managerConnection.Authenticate();
            if (result.Outcome == Outcome.Ok)
            {
                agentContext = result.Data;
                Tracer.Info("Agent authenticated.", this);
            }
            else
            {
                // Throwing lets callers choose their recovery: inside a connect it leads to a
                // scheduled retry, and in AuthenticateAsync to a new connect.
                throw new Exception("Failed to authenticate this agent with the Endpoint Manager.");
            }
        }

        /// <summary>
        /// Stores manager address and access key without connecting; the caller starts a connect
        /// afterwards if needed. Returns false on an empty key or a failed save.
        /// </summary>
        public bool SetConnectionSettings(EpmConnSettingsBrief epmSettings)
        {
            try
            {
                Tracer.Info("Validating provided access key.", this);
                if (!ValidateAccessKey(epmSettings.AccessKey))
                {
                    Tracer.Warn("Invalid access key found: " + Utilities.MaskFirstLastCharacters(epmSettings.AccessKey), this);
                    return false;
                }

                // A blank address keeps the one already stored, so the key alone can be replaced.
                if (!String.IsNullOrWhiteSpace(epmSettings.ServerAddress))
                {
                    endpointDetailsProvider.UpdateManagerFullAddress(epmSettings.ServerAddress, saveToDisk: true);
                }
                endpointDetailsProvider.UpdateAccessKey(epmSettings.AccessKey, saveToDisk: true);
                // Runs after the key is saved, so a new registration always has a password to send
                // in discovery info.
                endpointDetailsProvider.GenerateAgentPasswordIfNotSet(saveToDisk: true);
                return true;
            }
            catch (Exception e)
            {
                Tracer.Warn("Error occurred while saving access key.", e, this);
            }
            return false;
        }

        private void StartHeartbeat()
        {
            Tracer.Info("Starting heartbeat...", this);
            // The first heartbeat trace line appears once this five-minute deadline has passed.
            heartbeatTraceDeadline = new Deadline(TimeSpan.FromMinutes(5));
            // First heartbeat fires 30 seconds after connect and then every 30 seconds; the
            // instance passed as state is not read by the callback.
            heartbeatTimer = new Timer(SendHeartbeat, this,
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30));
        }

        private void SendHeartbeat(object objectState)
        {
            try
            {
                IClientChannel channel = (IClientChannel)managerConnection;
                // A heartbeat is only sent on an open channel; otherwise the state is traced and
                // the timer keeps running until disconnect disposes it.
                if (channel.State == CommunicationState.Opened)
                {
                    managerConnection.SendHeartbeat();
                    // Same lock as the disconnect handler that nulls the deadline, so the two do
                    // not interleave.
                    lock (heartbeatDeadlineLock)
                    {
                        if (heartbeatTraceDeadline.Expired)
                        {
                            Tracer.Info("Sending heartbeats to Endpoint Manager", this);
                            heartbeatTraceDeadline = new Deadline(TimeSpan.FromMinutes(5));
                        }
                    }
                }
                else
                {
                    Tracer.Info($"Not sending heartbeat, channel state {channel.State}", this);
                }
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to send heartbeat", e, this);
            }
        }

        /// <summary>
        /// Probes a manager without touching the live connection or stored settings. A blank
        /// address falls back to the stored one.
        /// </summary>
        public TestEpmConnResult TestEpmConnection(string accessKey, string endpointManagerAddress)
        {
            TestEpmConnResult result = new TestEpmConnResult()
            {
                // assume timeout until proven otherwise
                EpmConnIssue = EpmConnIssue.ConnTimeout
            };

            if (string.IsNullOrWhiteSpace(endpointManagerAddress))
            {
                endpointManagerAddress = endpointDetailsProvider.GetCurrentConfig().EndpointManagerAddress;
            }
            // The stored or given address gets a port added if it has none before being used in
            // the net.tcp URI.
            endpointManagerAddress = endpointDetailsProvider.EnsureAddressHasPort(endpointManagerAddress);

            try
            {
                // A separate channel is created just for this test, so the main connection and its
                // state are unaffected.
                IEndpointManagerService testConnection = CreateWcfChannelFactory(endpointManagerAddress).CreateChannel();
                TestEpmConnInfo testEpmConnInfo = new TestEpmConnInfo
                {
                    AgentVersion = Utilities.GetServiceVersion(),
                    ProtocolVersion = Constants.AgentProtocolVersion
                };
                var testResult = testConnection.TestEpmConnection(testEpmConnInfo);
                // Any outcome other than Ok, and any exception, leaves the ConnTimeout result set
                // above.
                if (testResult.Outcome == Outcome.Ok)
                {
                    result = testResult.Data;
                }
            }
            catch (Exception e)
            {
                Tracer.Warn("Endpoint Manager test connection failed.", e, this);
            }
            return result;
        }

        private DuplexChannelFactory<IEndpointManagerService> CreateWcfChannelFactory(string endpointManagerAddress)
        {
            // Callbacks from the manager arrive on this AgentCallback instance, which holds this
            // controller and the UI functions provider.
            InstanceContext context = new InstanceContext(new AgentCallback(this, uiFunctionsProvider));
            #region Binding info
            // A 10-second open timeout and 30-second send and receive timeouts bound how long a
            // discovery or heartbeat can block.
            NetTcpBinding binding = new NetTcpBinding
            {
                OpenTimeout = TimeSpan.FromSeconds(10),
                SendTimeout = TimeSpan.FromSeconds(30),
                ReceiveTimeout = TimeSpan.FromSeconds(30),
            };
            var security = binding.Security;
            security.Mode = SecurityMode.Transport;
            // Not implemented by Mono's net.tcp transport security (see the manager's MainPlugin).
            if (Type.GetType("Mono.Runtime") == null) security.Transport.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
            // The agent proves its identity with the client certificate set further down, so a
            // missing certificate stops channel creation.
            security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
            #endregion

            // The stored address, usually host and port, is placed between the net.tcp scheme and
            // the fixed manager service path.
            EndpointAddress endpointAddress = new EndpointAddress("net.tcp://" + endpointManagerAddress + "/LannotoEndPointBackupManager/ManagerService");
            var channelFactory =
                new DuplexChannelFactory<IEndpointManagerService>(context, binding, endpointAddress);


            var authentication = channelFactory.Credentials.ServiceCertificate.Authentication;
            authentication.RevocationMode = X509RevocationMode.NoCheck;
            authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;

            try
            {
                // Finds the client certificate by issuer name in the local machine's personal
                // store; the exception is rethrown so the caller records a failed attempt.
                channelFactory.Credentials.ClientCertificate.SetCertificate(
                    StoreLocation.LocalMachine, StoreName.My,
                    X509FindType.FindByIssuerName,
                    "lannoto-epb-agent");
            }
            catch (Exception)
            {
                Tracer.Error("SSL certificate not found.", this);
                throw;
            }

            return channelFactory;
        }

        /// <summary>
        /// Returns Success only after discovery, optional authentication, heartbeat start and
        /// history sync. isRegistering true reports a failure at once; false schedules a retry with
        /// backoff.
        /// </summary>
        public FailureReason ConnectToEndpointManager(bool isRegistering, bool isManualConnect = false)
        {
            // No key means the manager cannot identify this agent, so the attempt stops before
            // taking the lock.
            if (string.IsNullOrWhiteSpace(endpointDetailsProvider.GetCurrentConfig().AccessKey))
            {
                latestEpmConnectionState.SetNotRegistered();

                Tracer.Info("Access Key empty", this);
                return FailureReason.NotRegistered;
            }

            lock (connectToManagerLock)
            {
                // Another attempt already marked the state as connecting, so this call returns
                // without opening a second channel.
                if (latestEpmConnectionState.EpmConnectionStatus == EpmConnectionStatus.Connecting)
                {
                    Tracer.Info("Latest EPB connection state was connecting, skipping connect", this);
                    return FailureReason.NotRegistered;
                }

                // Created inside the lock, so it belongs to this attempt only; the finally block
                // below disposes it and sets it back to null.
                connectCancelSource = new CancellationTokenSource();
                try
                {
                    if (isManualConnect)
                    {
                        // A manual connect starts backoff over, so a later failure waits the short
                        // random delay rather than a long one.
                        reconnectDelay = TimeSpan.Zero;
                    }

                    if (duplexChannelFactory != null && duplexChannelFactory.State == CommunicationState.Opened)
                    {
                        // Drops an open factory from an earlier connection so its channel does not
                        // stay alive next to the new one.
                        duplexChannelFactory.Abort();
                    }

                    EndpointDetails endpointDetailsConfig = endpointDetailsProvider.GetCurrentConfig();
                    try
                    {
                        duplexChannelFactory = CreateWcfChannelFactory(endpointDetailsConfig.EndpointManagerAddress);
                    }
                    catch (Exception e)
                    {
                        Tracer.Error("Failed to create WCF channel factory.", e, this);
                        latestEpmConnectionState.SetDisconnected(e.Message);
                        // The factory is only assigned when creation succeeds, so this aborts the
                        // factory kept from before the failed creation.
                        duplexChannelFactory?.Abort();
                        return FailureReason.NotRegistered;
                    }

                    // Read once here and used later to decide whether to authenticate and to sync
                    // history.
                    IEndpointSettings endpointSettings = ConfigProvider.GetInstance().GetCurrentConfig();

                    Tracer.Info("Connecting to Endpoint Manager at " +
                                Utilities.MaskIPAddress(endpointDetailsConfig.EndpointManagerAddress) +
                                "...", this);
                    try
                    {
                        managerConnection = duplexChannelFactory.CreateChannel();
                        // The first call on the new channel opens it, so connection failures
                        // surface here and reach the general catch below.
                        ServiceReturnResult<int> discoverResult = managerConnection.Discover(GetEndpointDiscoveryDetails());
                        // Mono's net.tcp channel (its transaction flow element) leaves an active
                        // ambient transaction on the thread that opens it, in which later SQLite
                        // connections on this thread would enlist. No transaction is meant here.
                        System.Transactions.Transaction.Current = null;
                        // An Error outcome carries a discovery result code in Data; the cases
                        // below turn it into a returned reason or a thrown exception.
                        if (discoverResult.Outcome == Outcome.Error)
                        {
                            switch (discoverResult.Data)
                            {
                                case DiscoveryResult.InvalidAccessKey:
                                    Tracer.Warn("Access Key invalid", this);
                                    // Thrown rather than returned so the catch below marks the
                                    // agent not registered without scheduling a retry.
                                    throw new InvalidAccessKeyException(discoverResult.ErrorMessage);
                                case DiscoveryResult.AccessKeyExpired:
                                    Tracer.Warn("Access key expired", this);
                                    throw new ExpiredAccessKeyException(discoverResult.ErrorMessage);
                                case DiscoveryResult.FailedHandshake:
                                    Tracer.Error("Failed to authenticate to the manager", this);
                                    // Returns right away: no retry timer is set and the connection
                                    // state is left as it was.
                                    return FailureReason.NotRegistered;
                                default:
                                    Tracer.Error($"Failed to discover endpoint, reason: {discoverResult.Data}", this);
                                    // Unknown codes are thrown into the general catch, which
                                    // retries with backoff unless registering.
                                    throw new Exception("Failed to discover endpoint");
                            }
                        }

                        // Only an approved endpoint with a stored id authenticates; a new endpoint
                        // stays connected unauthenticated until approval arrives with pushed
                        // settings.
                        if (endpointSettings.IsApproved && !string.IsNullOrEmpty(endpointSettings.Id))
                        {
                            Authenticate();
                        }
                    }
                    catch (InvalidAccessKeyException e)
                    {
                        // A rejected or expired key is not retried; the agent stays not registered
                        // until new settings are provided.
                        latestEpmConnectionState.SetNotRegistered();

                        Tracer.Error("Endpoint Manager connection rejected.", e, this);
                        return FailureReason.InvalidAccessKey;
                    }
                    catch (ExpiredAccessKeyException e)
                    {
                        latestEpmConnectionState.SetNotRegistered();

                        Tracer.Error("Endpoint Manager connection rejected.", e, this);
                        return FailureReason.ExpiredAccessKey;
                    }
                    catch (Exception e)
                    {
                        // Ensure connection is closed before setting timer
                        if (managerConnection != null)
                        {
                            IClientChannel channel = (IClientChannel)managerConnection;
                            // Closing an open channel before retrying keeps it from outliving the
                            // failed attempt; if close fails, abort is the fallback.
                            if (channel.State == CommunicationState.Opened)
                            {
                                try
                                {
                                    channel.Close();
                                }
                                catch (Exception ex)
                                {
                                    Tracer.Error("Failed to close connection", ex, this);
                                    try
                                    {
                                        channel.Abort();
                                    }
                                    catch (Exception abortException)
                                    {
                                        Tracer.Error("Failed to abort connection", abortException, this);
                                    }
                                }
                            }
                        }

                        // During registration the caller wants an immediate answer, so the failure
                        // is returned and no reconnect timer is scheduled.
                        if (isRegistering)
                        {
                            Tracer.Error("Could not connect to Endpoint Manager at " +
                                         Utilities.MaskIPAddress(endpointDetailsConfig.EndpointManagerAddress) + ".",
                                e,
                                this);

                            latestEpmConnectionState.SetDisconnected(e.Message);
                            try
                            {
                                duplexChannelFactory.Abort();
                            }
                            catch (Exception ex)
                            {
                                Tracer.Error("Failed to abort connection", ex, this);
                            }

                            return FailureReason.NotRegistered;
                        }

                        // Example: the first failure waits a random 30 to 59 seconds, each later
                        // failure waits five minutes more, until the delay reaches 60 minutes.
                        TimeSpan currentDelay = GetReconnectDelay();
                        latestEpmConnectionState.SetReconnecting(currentDelay, e.Message);

                        lock (reconnectToManagerLock)
                        {
                            reconnectTimer?.Dispose();
                            // One-shot timer: a period of -1 milliseconds means it fires once and
                            // HandleConnectAttempt then makes the next attempt.
                            reconnectTimer = new Timer(HandleConnectAttempt, this, currentDelay,
                                TimeSpan.FromMilliseconds(-1));
                        }

                        Tracer.Error("Could not connect to Endpoint Manager at " +
                                     Utilities.MaskIPAddress(endpointDetailsConfig.EndpointManagerAddress) + "." +
                                     $" Retrying in {currentDelay}...",
                            e,
                            this);

                        return FailureReason.NotRegistered;
                    }

                    Tracer.Info("Connected to Endpoint Manager at " +
                                Utilities.MaskIPAddress(endpointDetailsConfig.EndpointManagerAddress) + ".", this);
                    // The steps below run in this order: mark connected, reset backoff, watch the
                    // channel, start the heartbeat, cancel the pending restore abort, then release
                    // waiters on connectedEvent.
                    latestEpmConnectionState.SetConnected();

                    // A successful connection resets backoff, so the next outage starts again with
                    // the short random delay.
                    reconnectDelay = TimeSpan.Zero;

                    SetEventHandlers();
                    StartHeartbeat();
                    // Restores that were due to be aborted after a disconnect keep running now
                    // that the agent is back.
                    DisposeStopRestoresTimer();
                    // Unblocks UpdateSettings calls that were waiting for the connection to
                    // finish.
                    connectedEvent.Set();

                    if (endpointSettings.IsApproved)
                    {
                        // History is only sent when approved, since the sync passes the context
                        // that Authenticate returned.
                        SyncOperationHistory();
                    }

                    Tracer.Info("Sending finished to manager", this);
                    // Sent after setup and history sync, so the manager hears of completion only
                    // once the agent is ready.
                    managerConnection.FinishedConnectToManager();

                    lock (reconnectToManagerLock)
                    {
                        // Clears any retry still scheduled from an earlier failure so it does not
                        // reconnect over this working channel.
                        reconnectTimer?.Dispose();
                        reconnectTimer = null;
                    }

                    Tracer.Info("Disposed reconnect timer", this);
                    return FailureReason.Success;
                }
                finally
                {
                    // Runs on every return inside the try, so Stop never sees a disposed source
                    // for a finished attempt.
                    connectCancelSource.Dispose();
                    connectCancelSource = null;
                }
            }
        }

        private TimeSpan GetReconnectDelay()
        {
            if (reconnectDelay == TimeSpan.Zero)
            {
                // Random.Next excludes its upper bound, so the first delay is 30 to 59 whole
                // seconds.
                reconnectDelay = TimeSpan.FromSeconds(random.Next(30, 60));
            }
            else if (reconnectDelay.TotalMinutes < maxReconnectDelay)
            {
                // Example: 45 s becomes 5:45, then 10:45 and so on; after 55:45 one more step
                // gives 60:45, and from then on the delay stays there.
                reconnectDelay = reconnectDelay.Add(TimeSpan.FromMinutes(5));
            }

            return reconnectDelay;
        }

        /// <summary>
        /// Set closed and faulted event handling for when the connection is broken.
        /// </summary>
        private void SetEventHandlers()
        {
            IClientChannel clientChannel = (IClientChannel)managerConnection;
            // Both events go to one handler, which ignores the second call because the status has
            // already left Connected or Connecting.
            clientChannel.Closed += AgentDisconnectEvent;
            clientChannel.Faulted += AgentDisconnectEvent;
        }

        private void DisposeStopRestoresTimer()
        {
            lock (stopRestoresTimerLock)
            {
                // Also called from the StopAllRestores callback, so the timer disposes itself
                // after it fires.
                stopRestoresTimer?.Dispose();
                stopRestoresTimer = null;
            }
        }

        private void StopAllRestores(Object objectState)
        {
            try
            {
                // Runs when the agent stayed disconnected for the configured time; only restore
                // jobs are aborted, and backups keep running.
                uiFunctionsProvider.AbortAllJobsWithType(typeof(RestoreJob));
                DisposeStopRestoresTimer();
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to stop all restores", e, this);
            }
        }

        private void AgentDisconnectEvent(object sender, EventArgs e)
        {
            EpmConnectionStatus currentConnectionStatus = latestEpmConnectionState.EpmConnectionStatus;
            Tracer.Info("Received agent disconnected event. Current EPM connection status:" +
                        $" {currentConnectionStatus} ", this);

            // Only a live or forming connection is handled, so repeated Closed and Faulted events,
            // or a channel closed during a reconnect, do nothing.
            if (currentConnectionStatus != EpmConnectionStatus.Connected &&
                currentConnectionStatus != EpmConnectionStatus.Connecting)
            {
                return;
            }

            Tracer.Warn("Disconnected from Endpoint Manager.", this);
            // UpdateSettings now waits until a new connection is established.
            connectedEvent.Reset();
            // Heartbeats stop with the channel; a new heartbeat timer is started on the next
            // successful connect.
            heartbeatTimer?.Dispose();
            lock (heartbeatDeadlineLock)
            {
                heartbeatTraceDeadline = null;
            }

            lock (stopRestoresTimerLock)
            {
                // One-shot timer that aborts restores after Constants.StopAgentRestoresTime unless
                // a reconnect disposes it first.
                stopRestoresTimer = new Timer(StopAllRestores, this, Constants.StopAgentRestoresTime,
                    TimeSpan.FromMilliseconds(-1));
            }

            EndpointDetails endpointDetailsConfig = endpointDetailsProvider.GetCurrentConfig();

            // With the key cleared, reconnecting cannot succeed, so the agent is marked not
            // registered and no retry is scheduled.
            if (string.IsNullOrWhiteSpace(endpointDetailsConfig.AccessKey))
            {
                latestEpmConnectionState.IsEpmServerAddressSet = IsEpmServerAddressSet(endpointDetailsConfig);
                latestEpmConnectionState.SetNotRegistered();
                return;
            }

            // Shares the backoff value with failed connects, so the delay keeps growing across
            // repeated outages until a connect succeeds.
            TimeSpan currentDelay = GetReconnectDelay();

            Tracer.Info($"Waiting for {currentDelay} before reconnecting...", this);
            latestEpmConnectionState.SetReconnecting(currentDelay);

            lock (reconnectToManagerLock)
            {
                reconnectTimer?.Dispose();
                reconnectTimer = new Timer(HandleConnectAttempt, this, currentDelay,
                    TimeSpan.FromMilliseconds(-1));
            }
        }

        /// <summary>
        /// Timer callback for scheduled retries; a failure inside schedules the next timer itself,
        /// so only unexpected exceptions are traced here.
        /// </summary>
        private void HandleConnectAttempt(Object objectState)
        {
            try
            {
                ConnectToEndpointManager(false);
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to connect to endpoint manager " + e.Message, this);
            }
        }

        public void SetEndpointManagerAddress(string endpointManagerAddress)
        {
            // Saved to disk only; the running connection keeps its address until the next connect
            // builds a new channel factory.
            endpointDetailsProvider.UpdateManagerFullAddress(endpointManagerAddress, saveToDisk: true);

            Tracer.Info("Saving " + Utilities.MaskIPAddress(endpointManagerAddress) + " in endpoint details...", this);
            Tracer.Info("Updated endpoint settings.", this);
        }

        public void SetGroupLabel(string groupLabel)
        {
            endpointDetailsProvider.UpdateGroupLabel(groupLabel, saveToDisk: true);
        }

        public void SetBackupPolicy(string backupPolicy)
        {
            endpointDetailsProvider.UpdateBackupPolicy(backupPolicy, saveToDisk: true);
        }

        /// <summary>
        /// Resets the agent to an unregistered state: stored address, key and password are wiped,
        /// then unapproved settings with no tokens are saved.
        /// </summary>
        public void ClearConfig()
        {
            Tracer.Warn("Clearing config", this);
            endpointDetailsProvider.UpdateManagerFullAddress(string.Empty, saveToDisk: true);
            Tracer.Info("Cleared manager address", this);
            endpointDetailsProvider.UpdateAccessKey(string.Empty, saveToDisk: true);
            Tracer.Info("Cleared access key", this);
            endpointDetailsProvider.UpdateAgentPassword(string.Empty, saveToDisk: true);
            Tracer.Info("Cleared agent password", this);

            FullEndpointSettings endpointSettings = new FullEndpointSettings()
            {
                EndpointSettings = new EndpointSettings()
                {
                    IsApproved = false,
                },
                Tokens = new Dictionary<RealmResource, string>()
            };

            Tracer.Info("Endpoint Id reset, saving empty settings", this);
            // Goes through the normal save path, so SAS tokens are cleared as the endpoint is
            // unapproved. If an id was stored, the reconnect it starts finds the key already empty
            // and reports not registered.
            SaveFullEndpointSettings(endpointSettings);
            endpointDetailsProvider.UpdateGroupLabel(string.Empty, saveToDisk: true);
            endpointDetailsProvider.UpdateBackupPolicy(string.Empty, saveToDisk: true);
            Tracer.Warn("Finished clearing config", this);
        }

        private bool IsEpmServerAddressSet(EndpointDetails endpointDetails = null)
        {
            if (endpointDetails == null)
            {
                endpointDetails = endpointDetailsProvider.GetCurrentConfig();
            }

            // An address that begins with a colon, a port with no host part, counts as not set.
            return !string.IsNullOrWhiteSpace(endpointDetails.EndpointManagerAddress) &&
                   !endpointDetails.EndpointManagerAddress.StartsWith(":");
        }

        public EpmConnectionState GetLatestEpmConnectionState()
        {
            // Refreshed on every read, so the returned state reflects the stored address even if
            // no connect has run since it changed.
            latestEpmConnectionState.IsEpmServerAddressSet = IsEpmServerAddressSet();
            return latestEpmConnectionState;
        }

        /// <summary>
        /// Iniitates local backup based on settings pushed from epm if last backup is overdue according to backup schedule.
        /// If no backup version exists, assume that a backup is overdue
        /// </summary>
        private void TriggerBackupIfOverdue(EndpointSettings endpointSettings)
        {
            // Example: with a 24-hour schedule and a last successful version 30 hours old, now
            // minus 24 hours is later than that version, so a backup starts; at 20 hours old it
            // does not.
            OperationHistory latestSuccessfulResult = resultStore.GetLatestSuccessfulResult(endpointSettings.Id, JobOperationTypes.Backup);
            if (latestSuccessfulResult == null)
            {
                Tracer.Info($"Did not find a successful backup for endpoint id {endpointSettings.Id}");
                uiFunctionsProvider.StartBackup(false);
                return;
            }

            Tracer.Info($"Last successful backup has version {latestSuccessfulResult.BackupVersion}");
            // A zero schedule means no schedule, so only the missing-backup case above can start a
            // backup.
            if (endpointSettings.BackupSchedule != TimeSpan.Zero && DateTime.UtcNow - endpointSettings.BackupSchedule > latestSuccessfulResult.BackupVersion)
            {
                Tracer.Info($"Endpoint has backup schedule {endpointSettings.BackupSchedule}, starting backup");
                uiFunctionsProvider.StartBackup(false);
            }
            else
            {
                Tracer.Info($"Endpoint does not have a backup overdue");
            }
        }

        /// <summary>
        /// Update endpoint settings and if needed the agent's access key via
        /// configProvider an endpointDetailsProvider respecitvely.
        /// Log a warning if the settings failed to update.
        /// </summary>
        /// <param name="endpointSettings"></param>
        private void SaveFullEndpointSettings(FullEndpointSettings endpointSettings)
        {
            // log to our own trace file to help debug
            Tracer.Info("Updating endpoint settings...", endpointSettings?.EndpointSettings, this);

            // The old settings are read before the update so the approval state and id can be
            // compared with the new ones afterwards.
            ConfigProvider configProvider = ConfigProvider.GetInstance();
            IEndpointSettings oldEndpointSettings = configProvider.GetCurrentConfig();

            string oldEndpointId = oldEndpointSettings.Id;
            bool previousApprovedState = oldEndpointSettings.IsApproved;
            var previousDisabledState = oldEndpointSettings.IsDisabled;
            Tracer.Info($"Previous approved state: {previousApprovedState}", this);
            Tracer.Info($"Previous disabled state: {previousDisabledState}", this);

            // Each later step needing success runs only if every earlier save succeeded, because
            // success is combined with &=.
            bool success = configProvider.UpdateSettings(endpointSettings.EndpointSettings, saveToDisk: true);
            // An unapproved or disabled endpoint always has its SAS tokens cleared, whatever
            // tokens came with the push.
            if (success &&
                (!endpointSettings.EndpointSettings.IsApproved || endpointSettings.EndpointSettings.IsDisabled))
            {
                Tracer.Info("Clearing endpoint SAS tokens...", this);
                success &= endpointDetailsProvider.UpdateSasTokens(
                    new Dictionary<RealmResource, string>(),
                    saveToDisk: true);
            }
            else if (success && endpointSettings.Tokens.Any())
            {
                Tracer.Info("Updating Azure SAS tokens...", this);
                success &= endpointDetailsProvider.UpdateSasTokens(endpointSettings.Tokens, saveToDisk: true);
            }

            // If the endpoint is disabled, stop any running jobs before updating agent password
            if (success && endpointSettings.EndpointSettings.IsDisabled)
            {
                Tracer.Info("Aborting all restore operations", this);
                uiFunctionsProvider.AbortAllJobsWithType(typeof(RestoreJob));
                Tracer.Info("Aborting all backup operations", this);
                uiFunctionsProvider.AbortAllJobsWithType(typeof(BackupJob));
                Tracer.Info("Removing all backup jobs", this);
                uiFunctionsProvider.StopBackupsPermanently();
            }

            if (success && endpointSettings.EndpointSettings.IsApproved)
            {
                // Set the agent password last so that running jobs are not disrupted when the backup schedule is changed
                success &= endpointDetailsProvider.UpdateAgentPassword(endpointDiscoveryInfo.AgentPassword, saveToDisk: true);
            }

            // Schedules are started here whether or not the saves above succeeded, unless backups
            // have been stopped permanently.
            if (!uiFunctionsProvider.AreBackupsStopped())
            {
                Tracer.Info("Starting configured schedules...", this);

                UiFunctionsProviderAgent.StartConfiguredBackupSchedules(MainPlugin.UpdateProgressEvent);
            }
            else
            {
                Tracer.Info("Will not start configured schedules as backups are currently stopped.", this);
            }

            // Only an approved, enabled endpoint with a successful save is checked for an overdue
            // backup.
            if (success && endpointSettings.EndpointSettings.IsApproved && !endpointSettings.EndpointSettings.IsDisabled)
            {
                TriggerBackupIfOverdue(endpointSettings.EndpointSettings);
            }

            // notify EPM about settings loaded status
            try
            {
                // The manager is told whether the save worked; failing to reach it is only traced,
                // so the local update stands.
                managerConnection.SettingsLoadedNotification(success);
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to notify Endpoint Manager that new settings were loaded.", e, this);
            }

            bool newApprovedState = endpointSettings.EndpointSettings.IsApproved;
            try
            {
                // Only the change from unapproved to approved triggers authentication; the attempt
                // runs on a background thread and reconnects itself if it fails.
                if (!previousApprovedState && newApprovedState)
                {
                    AuthenticateAsync();
                }
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to authenticate this agent with the Endpoint Manager.", e, this);
                ConnectToEndpointManagerAsync();
                return;
            }

            // A changed endpoint id needs a new connection so discovery sends the new id; a
            // previously null id, as on first approval, does not trigger this.
            if (oldEndpointId != null && !string.Equals(oldEndpointId, endpointSettings.EndpointSettings.Id))
            {
                // got new Id. Need to reconnect
                ConnectToEndpointManagerAsync();
            }
        }

        /// <summary>
        /// Update endpoint settings and if needed the agent's access key via
        /// configProvider an endpointDetailsProvider respectively.
        /// Log a warning if the settings failed to update.
        /// </summary>
        /// <param name="endpointSettings"></param>
        public void UpdateSettings(FullEndpointSettings endpointSettings)
        {
            // Waits up to 10 seconds for a connect in progress to finish before applying pushed
            // settings.
            bool isConnected = connectedEvent.Wait(TimeSpan.FromSeconds(10));
            if (!isConnected)
            {
                // new connection is not established yet. Settings will be passed on via authentication.
                Tracer.Info("Setting pushed before manager connection was established completely.", this);
                // The push is dropped here; the endpoint's settings are expected to reach it again
                // once the connection completes.
                return;
            }

            SaveFullEndpointSettings(endpointSettings);
        }

        /// <summary>
        /// Update Endpoint Manager with progress for current job.
        /// </summary>
        /// <param name="jobProgress"></param>
        public void UpdateProgressEvent(JobProgress jobProgress)
        {
            try
            {
                IClientChannel channel = (IClientChannel)managerConnection;
                // Progress is only sent on an open channel; otherwise the update is dropped
                // quietly.
                if (channel.State == CommunicationState.Opened)
                {
                    managerConnection.UpdateProgress(jobProgress);
                }
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to update progress on Endpoint Manager.", e, this);
            }
        }

        public void SyncOperationHistory()
        {
            try
            {
                List<OperationHistory> unsyncedResults = resultStore.GetUnsyncedOperationHistory();
                // Nothing is sent when every result is already synced.
                if (unsyncedResults.Any())
                {
                    ServiceReturnResult result = managerConnection.SyncOperationHistory(agentContext, unsyncedResults);
                    if (result.Outcome == Outcome.Ok)
                    {
                        // Results are marked synced only after the manager returns Ok, so a failed
                        // sync sends the same results again next time.
                        resultStore.UpdateSyncedResults(unsyncedResults);
                    }                    
                    else
                    {
                        Tracer.Warn($"Received {result.Outcome} while syncing operation history", this);
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Warn($"Failed to update operation history on Endpoint Manager.", e, this);
            }
        }

        public void UpdateLatestSettingsLoadTime()
        {
            // Stored as UTC and reported in the next discovery info.
            latestSettingsLoadTime = DateTime.UtcNow;
        }

        /// <summary>
        /// This also resets the endpoint's IsApproved state.
        /// </summary>
        public void ResetEndpointId()
        {
            Tracer.Info("Resetting endpoint id", this);
            ConfigProvider configProvider = ConfigProvider.GetInstance();
            IEndpointSettings endpointSettings = configProvider.GetCurrentConfig();
            
            Tracer.Info("Previous endpoint id " + endpointSettings.Id, this);
            // The stored settings object is changed in place and then saved, so the id and
            // approval state reset together.
            endpointSettings.Id = null;
            endpointSettings.IsApproved = false;
            bool success = configProvider.UpdateSettings(endpointSettings, saveToDisk: true);
           
            if (success)
            {
                Tracer.Info("Stopping backup schedule", this);
                // Runs only if the reset settings were saved, so schedules are not stopped when
                // the endpoint's settings could not be changed.
                uiFunctionsProvider.StopBackupsPermanently();
            }

            // notify EPM about settings loaded status
            try
            {
                managerConnection.SettingsLoadedNotification(success);
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to notify Endpoint Manager that new settings were loaded.", e, this);
            }

            Tracer.Info("Clearing endpoint details", this);
            // Clearing the address, key and password leaves the agent unable to reconnect until
            // new connection settings arrive; the group label and backup policy are kept.
            endpointDetailsProvider.UpdateManagerFullAddress(string.Empty, saveToDisk: true);
            Tracer.Info("Clearing manager address", this);
            endpointDetailsProvider.UpdateAccessKey(string.Empty, saveToDisk: true);
            Tracer.Info("Cleared access key", this);
            endpointDetailsProvider.UpdateAgentPassword(string.Empty, saveToDisk: true);
            Tracer.Info("Cleared agent password", this);
        }

        public bool IsEndpointApproved()
        {
            var endpointSettings = ConfigProvider.GetInstance().GetCurrentConfig();
            // Missing settings count as not approved.
            if (endpointSettings != null && endpointSettings.IsApproved)
            {
                return true;
            }

            return false;
        }
    }
}
