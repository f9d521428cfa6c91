/*
 * Connects this agent to a remote management portal through three collaborators: an API client for
 * portal calls, a signaler client that keeps a live socket carrying instructions, and a payload
 * worker that turns received payloads into events. Start builds those collaborators and four
 * timers, which send heartbeats, renew authentication and retry the socket, resend infrastructure,
 * and expire kept instruction responses. Stop tears them down again. Registration runs
 * PortalTestConnection and then PortalAuthenticate, and unregistration runs ResetMspState and then
 * Stop. Agent identity and legacy migration data live in files protected with machine-scoped data
 * protection. Many portal calls also have fire-and-forget variants whose callbacks only log
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Mappers.Errors;
using Lannoto.Providers.MspClient.Helpers;
using WelleRix.Contracts.Dto.AgentApi.Access;
using WelleRix.Contracts.Dto.AgentApi.Config;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.AgentApi.SyncError;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.Instructions;

namespace Lannoto.Providers.MspClient
{
    /// <summary>
    /// State here is shared between timer threads, asynchronous delegate threads and the signaler's
    /// receive handler. The two lock objects, the lock on activeInstructionResponses and the
    /// connecting flag are the only coordination between them.
    /// </summary>
    public class MspProvider : IMspProvider
    {
        private readonly JsonSerializer jsonSerializer = new JsonSerializer();

        /// <summary>
        /// Serialises EstablishSignalerConnection and DisconnectSignalerConnection, so a disconnect
        /// cannot run in the middle of a connect, handshake and listen sequence.
        /// </summary>
        private readonly object signalerConnectionLock = new object();
        /// <summary>
        /// Held for the whole of Reconnect, so overlapping reconnection timer ticks and direct
        /// Reconnect calls run one at a time instead of racing on the socket state.
        /// </summary>
        private readonly object signalerReconnectionLock = new object();

        /// <summary>
        /// Passed with LocalMachine scope to the file protector, which uses it both to write the
        /// agent identification file and to read it and the migration files back, so reads depend
        /// on the same bytes that were used for writing.
        /// </summary>
        private readonly byte[] entropyKey = Encoding.UTF8.GetBytes("<entropy-key-placeholder>");

        private readonly ILogProvider logProvider;
        private readonly IProviderFactory providerFactory;

        /// <summary>
        /// Keyed by RespondToInstructionId and guarded by locking the list itself. SortedList.Add
        /// throws on an existing key, so keeping the same instruction id twice fails inside
        /// DataReceived and is reported back as a failed response.
        /// </summary>
        private readonly SortedList<string, ActiveInstructionResponse> activeInstructionResponses = new SortedList<string, ActiveInstructionResponse>();

        private readonly IConfigSync configSync;
        /// <summary>
        /// These three are created in Start and set to null in Stop (the payload worker is simply
        /// dropped). Members that dereference them without checking Initialised, such as the
        /// signaler callbacks, DownloadBackupSettings or ResetMspState, need the provider to be
        /// started.
        /// </summary>
        private ISignalerClientProvider signalerClientProvider;
        private IMspApiClientProvider mspApiClientProvider;
        private IPayloadWorker payloadWorker;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so handlers of different
        /// timers, and successive ticks of one timer, can run at the same time.
        /// </summary>
        private Timer signalerReconnectionTimer;
        private Timer signalerTimer;
        private Timer infrastructureTimer;
        /// <summary>
        /// Kept in UTC. It is compared with Settings.SendHeartbeatMinutes on each signaler tick to
        /// decide whether a heartbeat is due.
        /// </summary>
        private DateTime lastHeartbeat;
        /// <summary>
        /// Read outside signalerConnectionLock, so a caller arriving while a connect is in progress
        /// logs "Already connecting" and returns instead of waiting on the lock. Two callers that
        /// pass the check together still run one after the other because of the lock.
        /// </summary>
        private bool connecting;
        private readonly ProtectedDataFileProtector protectedDataFileProtector;
        /// <summary>
        /// Local time of the latest Reconnect attempt. GetStatus adds the reconnection timer
        /// interval to it to estimate when the next attempt will happen.
        /// </summary>
        private DateTime lastReconnectElapse;
        /// <summary>
        /// Prunes kept instruction responses that have not been refreshed for
        /// Settings.ActiveInstructionResponseMaxMinutes.
        /// </summary>
        private Timer activeInstructionsTimer;
        /// <summary>
        /// Static, so it is shared by every instance in the process and only one migration login is
        /// started while it is set. It is cleared after MigrationCmcLogin returns, and that method
        /// catches its own exceptions.
        /// </summary>
        private static bool doingCMCInit;

        /// <summary>
        /// providerFactory and configSync are required. The provider then starts straight away if a
        /// token file exists, starts a background migration if only legacy data exists, or stays
        /// unstarted until PortalTestConnection or MigrationCmcLogin calls Start.
        /// </summary>
        public MspProvider(IProviderFactory providerFactory, ILogProvider logProvider, IConfigSync configSync)
        {
            if (providerFactory == null)
            {
                throw new ArgumentNullException("providerFactory");
            }

            if (configSync == null)
            {
                throw new ArgumentNullException("configSync");
            }

            if (logProvider == null)
            {
                // A null logger is replaced, so Log and the trace calls never dereference null
                // after construction.
                logProvider = new BlankLogProvider();
            }

            this.providerFactory = providerFactory;
            this.configSync = configSync;
            this.logProvider = logProvider;
            // The protector is built before Start can run, because LoadAgentMspId and
            // MigrationCmcLogin both read protected files through it.
            protectedDataFileProtector = new ProtectedDataFileProtector(jsonSerializer, entropyKey, DataProtectionScope.LocalMachine);
            // Starting the clock at construction means the first heartbeat waits a full
            // SendHeartbeatMinutes after the socket opens.
            lastHeartbeat = DateTime.UtcNow;
            lastReconnectElapse = DateTime.Now;

            // An existing token file means the agent has registered before, so clients, timers and
            // the socket are brought up immediately.
            if (FileOp.Exists(this.providerFactory.ProfileFolderProvider.MspTokenPath))
            {
                Start();
            }
            else if (!doingCMCInit && FileOp.Exists(System.IO.Path.Combine(this.providerFactory.ProfileFolderProvider.ProfileFolderParentV8, "Tokens", "MspData1.dat")))
            {
                // The flag is set on the constructing thread before the task is queued, so a
                // second instance constructed right after this one does not also start a
                // migration.
                doingCMCInit = true;

                // LongRunning asks the scheduler for a dedicated thread, since migration makes
                // several blocking file and portal calls and the constructor must not wait for
                // them.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        MigrationCmcLogin();
                        doingCMCInit = false;
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), ex);
                    }
                }, TaskCreationOptions.LongRunning);
            }
        }

        // Initialize Timers and clients
        public void Start()
        {
            // The Initialised guard makes Start idempotent. PortalTestConnection and
            // MigrationCmcLogin call it freely, and an already started provider keeps its existing
            // clients and timers.
            if (!Initialised)
            {
                signalerClientProvider = new SignalerClientProvider(providerFactory, logProvider);
                mspApiClientProvider = new MspApiClientProvider(providerFactory, logProvider, configSync);
                payloadWorker = new PayloadWorker(providerFactory, logProvider);

                // Set up signaler timer
                signalerTimer = new Timer(Settings.MspProviderSignalerTimer) { Enabled = false };
                // Every timer is created disabled and started only after its Elapsed handler is
                // attached. Timer.Start sets Enabled, and with the default AutoReset the timer
                // then fires repeatedly until Stop.
                signalerTimer.Elapsed += SignalerTimerElapsedEvent;
                signalerTimer.Start();

                // Its interval can later be changed through SetSignalerReconnectionInterval.
                // GetStatus reads the same Interval to estimate the minutes until the next
                // reconnect.
                signalerReconnectionTimer = new Timer(Settings.MspProviderSignalerReconnectionTimer) { Enabled = false };
                signalerReconnectionTimer.Elapsed += SignalerReconnectionTimerElapsedEvent;
                signalerReconnectionTimer.Start();

                // Set up infrastructure timer
                infrastructureTimer = new Timer(Settings.MspProviderInfrastructureTimer) { Enabled = false };
                // Sends infrastructure with forceSend true on every tick, in addition to the sends
                // triggered elsewhere.
                infrastructureTimer.Elapsed += InfrastructureTimerElapsedEvent;
                infrastructureTimer.Start();

                activeInstructionsTimer = new Timer(Settings.MspProviderActiveInstructionsTimer) { Enabled = false };
                activeInstructionsTimer.Elapsed += ActiveInstructionsTimerOnElapsed;
                activeInstructionsTimer.Start();

                // Set up data received handler
                signalerClientProvider.DataReceivedHandler += DataReceived;

                // Runs after the clients exist, because an unreadable identification file leads to
                // ResetMspState and AddErrorSync, and both use those clients.
                LoadAgentMspId();

                CreateDirectories();

                // Set only once clients, timers and folders are ready.
                // SafePortalSendInfrastructureAsync and
                // SafeRefreshAccountsDetailsManagedByCmcAsync below check this flag and would do
                // nothing if it were still false.
                Initialised = true;
                Log(MethodBase.GetCurrentMethod().Name, "MSP Provider Started");
                // Queued asynchronously along with the signaler connection and account refresh, so
                // Start returns without waiting on network calls.
                SafePortalSendInfrastructureAsync(true);
                EstablishSignalerConnectionAsync();

                // this call will get an updated list of offsite accounts at boot
                SafeRefreshAccountsDetailsManagedByCmcAsync();
            }
        }

        // Stop all timers and null out references to clients
        public void Stop()
        {
            // Stopping an already stopped provider does nothing, so Stop can be called more than
            // once.
            if (Initialised)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Stopping MSP Provider");

                // The receive handler is detached first, so new payloads stop reaching
                // DataReceived before the payload worker and clients are released below.
                signalerClientProvider.DataReceivedHandler -= DataReceived;

                // Each timer is stopped and disposed before the clients are shut down. This keeps
                // new ticks from starting Reconnect, heartbeats or infrastructure sends against
                // clients that are about to go away.
                if (activeInstructionsTimer != null)
                {
                    activeInstructionsTimer.Stop();
                    activeInstructionsTimer.Dispose();
                    activeInstructionsTimer = null;
                }

                if (infrastructureTimer != null)
                {
                    infrastructureTimer.Stop();
                    infrastructureTimer.Dispose();
                    infrastructureTimer = null;
                }

                if (signalerReconnectionTimer != null)
                {
                    signalerReconnectionTimer.Stop();
                    signalerReconnectionTimer.Dispose();
                    signalerReconnectionTimer = null;
                }

                if (signalerTimer != null)
                {
                    signalerTimer.Stop();
                    signalerTimer.Dispose();
                    signalerTimer = null;
                }

                if (signalerClientProvider != null)
                {
                    signalerClientProvider.Stop();
                    signalerClientProvider = null;
                }

                if (mspApiClientProvider != null)
                {
                    mspApiClientProvider.Stop();
                    mspApiClientProvider = null;
                }

                // The payload worker has no stop step and is simply dropped. AgentId is cleared
                // here and reloaded from the identification file by LoadAgentMspId on the next
                // Start.
                payloadWorker = null;
                AgentId = null;

                Initialised = false;
                Log(MethodBase.GetCurrentMethod().Name, "MSP Provider Stopped");
            }
        }

        #region Getters
        public bool PortalIsClientVersionSupported()
        {
            // Short-circuits to false while stopped, instead of dereferencing the null API client.
            return Initialised && mspApiClientProvider.IsClientVersionSupported();
        }

        public bool PortalIsAllowed()
        {
            return Initialised && mspApiClientProvider.IsAllowed();
        }

        public void HandleSubscriptionLicense(bool force)
        {
            if (Initialised)
            {
                // Forwards only while started. The force flag is passed through unchanged.
                mspApiClientProvider.HandleSplaLicense(force);
            }
        }

        #endregion Getters

        #region MSP Provider operations

        /// <summary>
        /// Runs PortalGenerateAndSendPki through the delegate's BeginInvoke. This catch only covers
        /// a failure to queue the work; exceptions thrown by the work itself surface in
        /// PortalGenerateAndSendPkcCallback, where they are logged.
        /// </summary>
        public void SafePortalGenerateAndSendPkcAsync()
        {
            try
            {
                var delegateObj = new PortalGenerateAndSendPkcDelegate(PortalGenerateAndSendPki);

                delegateObj.BeginInvoke(PortalGenerateAndSendPkcCallback, delegateObj);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Failed to generate and send PKC to Portal", ex);
            }
        }

        public bool PortalSendInfrastructure(bool forceSend)
        {
            // Returns false while stopped. Otherwise it returns whatever SendInfrastructure
            // reports for the given force flag.
            return Initialised && mspApiClientProvider.SendInfrastructure(forceSend);
        }

        private bool PortalSendInfrastructurePing()
        {
            return Initialised && mspApiClientProvider.SendInfrastructurePing();
        }

        /// <summary>
        /// Fire-and-forget. Its result and any exception from the send reach only
        /// PortalSendInfrastructureCallback, which logs the exception and discards the result.
        /// </summary>
        public void SafePortalSendInfrastructureAsync(bool forceSend)
        {
            if (Initialised)
            {
                try
                {
                    var delegateObj = new PortalSendInfrastructureDelegate(PortalSendInfrastructure);

                    delegateObj.BeginInvoke(forceSend, PortalSendInfrastructureCallback, delegateObj);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Failed to send infrastructure to Portal", ex);
                }
            }
        }

        public void SafePortalSendInfrastructureAsync(bool forceSend, bool onlyWhenActive)
        {
            // With onlyWhenActive false it always sends. With onlyWhenActive true it sends only
            // while ActiveMode is above zero, so an ActiveMode of 0 sends nothing and an
            // ActiveMode of 2 sends.
            if ((!onlyWhenActive) || (onlyWhenActive && ActiveMode > 0))
            {
                SafePortalSendInfrastructureAsync(forceSend);
            }
        }

        /// <summary>
        /// Same pattern as the infrastructure send, but for the lighter ping call. The bool result
        /// is dropped in its callback.
        /// </summary>
        public void SafePortalSendInfrastructurePingAsync()
        {
            if (Initialised)
            {
                try
                {
                    var delegateObj = new PortalSendInfrastructurePingDelegate(PortalSendInfrastructurePing);

                    delegateObj.BeginInvoke(PortalSendInfrastructurePingCallback, delegateObj);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Failed to send infrastructure to Portal", ex);
                }
            }
        }

        /// <summary>
        /// True means the upload was queued, not that the portal accepted it. The callback ends the
        /// call without looking at the bool returned by PortalAddOperationHistory.
        /// </summary>
        public bool SafePortalAddOpeartionHistory(List<Contracts.Data.Jobs.ArchivedJob> archivedJobs)
        {
            if (Initialised)
            {
                try
                {
                    var delegateObj = new PortalAddOperationHistoryDelegate(PortalAddOperationHistory);

                    delegateObj.BeginInvoke(archivedJobs, PortalAddOperationHistoryCallback, delegateObj);

                    return true;
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Failed to add operation history to Portal", ex);
                    return false;
                }
            }

            return false;
        }

        public bool PortalAddOperationHistory(List<Contracts.Data.Jobs.ArchivedJob> archivedJobs)
        {
            // Synchronous counterpart used by the queued delegate. It returns false while stopped.
            return Initialised && mspApiClientProvider.AddOperationHistory(archivedJobs);
        }

        /// <summary>
        /// True means only that the alert send was queued. A queueing failure or a stopped provider
        /// returns false.
        /// </summary>
        public bool SafePortalAddFreeSpaceAlert(Contracts.Data.Jobs.ArchivedJob archivedJob)
        {
            if (Initialised)
            {
                try
                {
                    var delegateObj = new PortalSafePortalAddFreeSpaceAlertDelegate(PortalAddFreeSpaceAlert);

                    delegateObj.BeginInvoke(archivedJob, PortalAddFreeSpaceAlertCallback, delegateObj);

                    return true;
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Failed to add free space alert to Portal", ex);
                    return false;
                }
            }

            return false;
        }

        public bool PortalAddFreeSpaceAlert(Contracts.Data.Jobs.ArchivedJob archivedJob)
        {
            return Initialised && mspApiClientProvider.AddFreeSpaceAlert(archivedJob);
        }

        public bool PortalAddSplaUsage(Contracts.Data.SPLA2.SplaUsage splaUsage)
        {
            return Initialised && mspApiClientProvider.AddSplaUsage(splaUsage);
        }

        public bool PortalSendInstructionResponse(InstructionResponse instructionResponse)
        {
            // Synchronous send used by SafePortalSendInstructionResponseAsync and, through it, by
            // DataReceived to answer instructions.
            return Initialised && mspApiClientProvider.SendInstructionResponse(instructionResponse);
        }

        /// <summary>
        /// True means queued. The result of the send is seen only by
        /// PortalAcknowledgeInstructionCallback, which logs exceptions.
        /// </summary>
        public bool SafePortalSendInstructionResponseAsync(InstructionResponse instructionResponse)
        {
            if (Initialised)
            {
                try
                {
                    var delegateObj = new PortalSendInstructionResponseDelegate(PortalSendInstructionResponse);

                    delegateObj.BeginInvoke(instructionResponse, PortalAcknowledgeInstructionCallback, delegateObj);

                    return true;
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Failed to authenticate to Portal", ex);
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null when the key cannot be read. This includes the stopped state, where the
        /// null client raises an exception that is caught and logged here.
        /// </summary>
        public string GetInstructionPublicKey()
        {
            try
            {
                return mspApiClientProvider.GetInstructionPublicKey();
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Failed to retrieve the instruction public key", ex);
            }

            return null;
        }

        public void PortalResetInfrastructure()
        {
            if (Initialised)
            {
                mspApiClientProvider.ResetInfrastructure();
            }
        }

        public void SendActivity(List<Contracts.Data.Controllers.ProgressContainer> progress)
        {
            // Activity is pushed over the signaler socket, not through the API client, and is
            // dropped while stopped.
            if (Initialised)
            {
                signalerClientProvider.SendActivity(progress);
            }
        }

        #endregion Msp Provider Operations

        #region Properties

        /// <summary>
        /// Set by LoadAgentMspId or SaveAgentIdentification and cleared by Stop and ResetMspState.
        /// PortalTestConnection creates a new identity whenever it is null or empty.
        /// </summary>
        public string AgentId { get; set; }

        /// <summary>
        /// The setter is public, but inside this class only Start and Stop change it, and most
        /// operations check it before touching the clients.
        /// </summary>
        public bool Initialised { get; set; }

        /// <summary>
        /// These four properties forward straight to the API client and throw while it is null.
        /// GetStatus reads AgentAuthenticationDetails only after Initialised has been checked.
        /// </summary>
        public AgentLoginDetails AgentLoginDetails => mspApiClientProvider.AgentLoginDetails;

        public AgentAuthenticationDetails AgentAuthenticationDetails => mspApiClientProvider.AgentAuthenticationDetails;

        public RSACryptoServiceProvider AgentRsaKey => mspApiClientProvider.AgentRsaKey;

        public MspDetails AgentMspDetails => mspApiClientProvider.AgentMspDetails;

        /// <summary>
        /// Throws while stopped, because the signaler client is null. GetStatus reads it only after
        /// the Initialised check.
        /// </summary>
        public bool SocketConnected => signalerClientProvider.SocketOpened;

        /// <summary>
        /// A count of outstanding active-mode requests, kept on the signaler client and changed by
        /// DataReceived. It reads 0 when no client exists, so checks against it are safe while
        /// stopped.
        /// </summary>
        public int ActiveMode
        {
            get
            {
                if (signalerClientProvider != null)
                {
                    return signalerClientProvider.ActiveMode;
                }

                return 0;
            }
        }

        #endregion Properties

        #region Methods

        // Retrieve the connection status of a particular MSP
        public MspStatus GetStatus()
        {
            MspStatus mspStatus;
            // The checks run in a fixed order and the first failure decides the reason: not
            // started or not authenticated, socket closed, no RSA key, no MSP details. Connected
            // is returned only when all four pass.
            if (!Initialised || AgentAuthenticationDetails == null)
            {
                mspStatus = new MspStatus
                {
                    ConnectionStatus = MspConnectionStatus.Disconnected,
                    DisconnectedReason = MspDisconnectedReason.NotAuthenticated
                };

                return mspStatus;
            }

            if (!SocketConnected)
            {
                // Stays 0 if the estimate below throws.
                int reconnectMinutesDiff = 0;
                try
                {
                    // The next attempt is taken to be the last Reconnect time plus the timer
                    // interval. With a 300000 ms interval and the last attempt at 10:00:00, a
                    // 10:04:00 reading gives 1.0 minute, a 10:01:00 reading gives 4.0, and a
                    // 10:06:00 reading gives -1.0.
                    double diffMinutes =
                        (lastReconnectElapse.AddMilliseconds(signalerReconnectionTimer.Interval) - DateTime.Now)
                        .TotalMinutes;
                    // Values between 0 and 1.5 minutes become -1. Larger values go through
                    // Convert.ToInt32, which rounds half to even, so 2.5 becomes 2 and 3.5 becomes
                    // 4. Negative differences stay negative, so -1.0 also yields -1.
                    if (diffMinutes > 0 && diffMinutes < 1.5)
                    {
                        // Generate -1 if we are less than 90 seconds, so we can generate UI message for "reconnect/connecting soon"
                        reconnectMinutesDiff = -1;
                    }
                    else
                    {
                        reconnectMinutesDiff = Convert.ToInt32(diffMinutes);
                    }
                }
                catch (Exception e)
                {
                    // Any failure is traced and leaves MinutesToReconnect at 0.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                }

                mspStatus = new MspStatus
                {
                    ConnectionStatus = MspConnectionStatus.Disconnected,
                    MinutesToReconnect = reconnectMinutesDiff,
                    DisconnectedReason = MspDisconnectedReason.SocketClosed
                };

                return mspStatus;
            }

            // The socket is open but no agent key is held yet, for example before
            // GenerateAndSendPkc has run.
            if (AgentRsaKey == null)
            {
                mspStatus = new MspStatus
                {
                    ConnectionStatus = MspConnectionStatus.Disconnected,
                    DisconnectedReason = MspDisconnectedReason.NoPkc
                };

                return mspStatus;
            }

            if (AgentMspDetails == null)
            {
                mspStatus = new MspStatus
                {
                    ConnectionStatus = MspConnectionStatus.Disconnected,
                    DisconnectedReason = MspDisconnectedReason.RetrievalFailed
                };

                return mspStatus;
            }

            // SelectedEndUserId comes from the EntityId of the authentication details. It is read
            // with a null-conditional, although the first check has already ruled out null.
            mspStatus = new MspStatus
            {
                ConnectionStatus = MspConnectionStatus.Connected,
                DisconnectedReason = MspDisconnectedReason.NotDisconnected,
                MspDetails = AgentMspDetails,
                SelectedEndUserId = AgentAuthenticationDetails?.EntityId
            };

            return mspStatus;
        }

        /// <summary>
        /// Reads three legacy protected files from the Tokens folder under the older profile
        /// parent, starts the provider, and exchanges the old agent id and password for an access
        /// key. It then registers with that key, passing the old id as migratedAgentId. Every
        /// failure, including a missing file, is only traced, which can leave the provider started
        /// but unregistered.
        /// </summary>
        private void MigrationCmcLogin()
        {
            try
            {
                var tokenPath = System.IO.Path.Combine(providerFactory.ProfileFolderProvider.ProfileFolderParentV8, "Tokens");

                var mspAgentIdentification = protectedDataFileProtector.UnprotectAndDeserialize<MspAgentIdentification>(System.IO.Path.Combine(tokenPath, "MspData1.dat"));
                var agentAuthenticationDetails = protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(System.IO.Path.Combine(tokenPath, "MspData2.dat"));
                var agentLoginDetailsOld = protectedDataFileProtector.UnprotectAndDeserialize<AgentLoginDetails>(System.IO.Path.Combine(tokenPath, "MspData4.dat"));

                // Start has to come before GenerateAccessKey, because the API client is created
                // there. If the provider is already started, Start does nothing.
                Start();
                var accesskey = mspApiClientProvider.GenerateAccessKey(mspAgentIdentification.AgentId, agentLoginDetailsOld.AgentPassword);

                // Without an access key the migration stops after Start, and the provider stays
                // running unregistered.
                if (accesskey == null)
                {
                    Tracer.Info("Failed to Get portal key to Migrate the authentication", this);
                    return;
                }

                Tracer.Info("Doing Portal Conenction test with Agent Id: " + mspAgentIdentification.AgentId, this);
                // The returned status is ignored. The call is made for its side effects: it
                // discovers the region from the key, creates an AgentId if none is loaded, and
                // fetches the MSP details.
                PortalTestConnection(accesskey);
                Tracer.Info("Doing Registration with Access Key genereted by VMB account", this);
                // Registers with an empty password, management allowed, and all of PKC,
                // infrastructure and timezone sending enabled.
                PortalAuthenticate(agentAuthenticationDetails.EntityId, accesskey, "", true, true, true, true, mspAgentIdentification.AgentId);
            }
            catch (Exception ex)
            {
                Tracer.Info("Failed to Migrate the authentication", ex, this);
            }
        }

        public ConfigDownloadResponse DownloadBackupSettings()
        {
            // Forwards with no Initialised check, so it throws while stopped.
            return mspApiClientProvider.DownloadBackupSettings();
        }

        public MspStatus PortalTestConnection(string portalKeyOrUsername = "", string portalPassword = "")
        {
            try
            {
                // The region is resolved from the key or username before anything is started. If
                // that fails, the method returns without calling Start.
                providerFactory.CmcRuleProvider.DiscoverRegion(portalKeyOrUsername);
            }
            catch (Exception e)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Exception when trying to check what region to use", e);
                return new MspStatus
                {
                    ConnectionStatus = MspConnectionStatus.Disconnected,
                    DisconnectedReason = MspDisconnectedReason.InvalidInputOrServerError
                };
            }

            // Brings the clients up if needed. The version check and TestConnection below depend
            // on them.
            Start();

            // ResetMspState deletes the identification file and clears earlier authentication, and
            // only then does SaveAgentIdentification write a fresh id. Reversing the order would
            // delete the new file.
            if (String.IsNullOrEmpty(AgentId))
            {
                ResetMspState();
                SaveAgentIdentification();
            }

            // Makes sure the folders exist on the path where an id was already loaded.
            // ResetMspState recreates them on the other path.
            CreateDirectories();

            try
            {
                // An unsupported client version returns VersionNotSupported before any credentials
                // are sent. An exception here maps to InvalidInputOrServerError.
                var isClientVersionSupported = mspApiClientProvider.IsClientVersionSupported();

                if (!isClientVersionSupported)
                {
                    return new MspStatus
                    {
                        ConnectionStatus = MspConnectionStatus.Disconnected,
                        DisconnectedReason = MspDisconnectedReason.VersionNotSupported
                    };
                }
            }
            catch (Exception e)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Exception when trying to check for client version support", e);
                return new MspStatus
                {
                    ConnectionStatus = MspConnectionStatus.Disconnected,
                    DisconnectedReason = MspDisconnectedReason.InvalidInputOrServerError
                };
            }

            // Called outside any try, so exceptions from TestConnection reach the caller. Each
            // status maps to a reason: InvalidAgentId becomes AgentNotFound, NoAccessPermission
            // becomes InvalidInputOrServerError, and unlisted values become UnknownError.
            AgentConnectionStatus connectionStatus = mspApiClientProvider.TestConnection(portalKeyOrUsername, portalPassword);

            if (connectionStatus == AgentConnectionStatus.OK)
            {
                // Fills AgentMspDetails on the client as a side effect. A null result afterwards
                // is reported as RetrievalFailed, not as Connected.
                mspApiClientProvider.GetAgentMspDetails(portalKeyOrUsername, portalPassword);

                if (AgentMspDetails == null)
                {
                    return new MspStatus
                    {
                        ConnectionStatus = MspConnectionStatus.Disconnected,
                        DisconnectedReason = MspDisconnectedReason.RetrievalFailed
                    };
                }

                return new MspStatus
                {
                    ConnectionStatus = MspConnectionStatus.Connected,
                    DisconnectedReason = MspDisconnectedReason.NotDisconnected,
                    MspDetails = mspApiClientProvider.AgentMspDetails
                };
            }

            if (connectionStatus == AgentConnectionStatus.EntityDisabled)
            {
                return new MspStatus
                {
                    ConnectionStatus = MspConnectionStatus.Disconnected,
                    DisconnectedReason = MspDisconnectedReason.EntityDisabled
                };
            }

            if (connectionStatus == AgentConnectionStatus.InvalidPassword)
            {
                return new MspStatus
                {
                    ConnectionStatus = MspConnectionStatus.Disconnected,
                    DisconnectedReason = MspDisconnectedReason.InvalidPassword
                };
            }

            if (connectionStatus == AgentConnectionStatus.InvalidAgentId)
            {
                return new MspStatus
                {
                    ConnectionStatus = MspConnectionStatus.Disconnected,
                    DisconnectedReason = MspDisconnectedReason.AgentNotFound
                };
            }

            if (connectionStatus == AgentConnectionStatus.NoAccessPermission)
            {
                return new MspStatus
                {
                    ConnectionStatus = MspConnectionStatus.Disconnected,
                    DisconnectedReason = MspDisconnectedReason.InvalidInputOrServerError
                };
            }

            return new MspStatus
            {
                ConnectionStatus = MspConnectionStatus.Disconnected,
                DisconnectedReason = MspDisconnectedReason.UnknownError
            };
        }

        /// <summary>
        /// Runs the registration steps in order: register, authenticate, then the optional PKC,
        /// infrastructure and timezone sends. It then opens the signaler socket and resets and
        /// forcibly re-handles the license. With no try, any exception stops the remaining steps
        /// and reaches the caller.
        /// </summary>
        public void PortalAuthenticate(string entityId, string portalKeyOrUsername = "", string portalPassword = "", bool allowManagement = true, bool generateAndSendPki = true, bool sendInfrastructure = true, bool sendTimezone = true, string migratedAgentId = "")
        {
            // Folders are ensured first, because the steps below can write token and key files.
            CreateDirectories();

            mspApiClientProvider.Register(entityId, portalKeyOrUsername, portalPassword, allowManagement, migratedAgentId);

            mspApiClientProvider.Authenticate(entityId);

            if (generateAndSendPki)
            {
                mspApiClientProvider.GenerateAndSendPkc();
            }

            if (sendInfrastructure)
            {
                mspApiClientProvider.SendInfrastructure(false);
            }

            if (sendTimezone)
            {
                mspApiClientProvider.SendTimezone();
            }

            // Connects synchronously here. That method logs its own failures instead of throwing,
            // so the license steps still run if the socket cannot be opened.
            EstablishSignalerConnection();
            mspApiClientProvider.ResetSplaLicense();
            mspApiClientProvider.HandleSplaLicense(true);
        }

        /// <summary>
        /// Always returns false with an empty message, whatever the state.
        /// </summary>
        public bool MspRetrieveRegisterWelcomeMessage(out string message)
        {
            message = String.Empty;
            return false;
        }

        public void PortalUnregister()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Unregistering MSP Portal");

            try
            {
                // A portal-side failure is logged and swallowed, so local cleanup below always
                // runs.
                mspApiClientProvider.Unregister();
                Log(MethodBase.GetCurrentMethod().Name, "MSP Portal Unregistered from Portal");
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "MSP Portal Unregister Failed - Exception swallowed", ex);
            }

            // ResetMspState must run before Stop, because it uses the API and signaler clients
            // that Stop sets to null.
            ResetMspState();
            Stop();
            Log(MethodBase.GetCurrentMethod().Name, "MSP Portal Unregistered on Agent");
        }

        public void PortalGenerateAndSendPki()
        {
            mspApiClientProvider.GenerateAndSendPkc();
        }

        public void SetSignalerReconnectionInterval(int seconds)
        {
            // Values of zero or less are ignored. 120 seconds becomes an interval of 120000 ms.
            // The timer only exists after Start.
            if (seconds > 0)
            {
                signalerReconnectionTimer.Interval = seconds * 1000;
            }
        }

        // Re-connect to signaller after a settings change or drop of connection
        // NOTE: DOES NOT RE-REGISTER WITH PORTAL (ONLY AUTHENTICATE IS CALLED)
        public void Reconnect()
        {
            // Every exception is traced and kept from the timer thread, including one from a
            // client that Stop has already released.
            try {
                lock (signalerReconnectionLock)
                {
                    // Updated on every attempt, even when the socket is already up, so GetStatus
                    // estimates from the latest tick.
                    lastReconnectElapse = DateTime.Now;
                    // Only try to establish connection if we don't have an open socket
                    if (!signalerClientProvider.SocketOpened &&
                        !signalerClientProvider.Listening)
                    {
                        // Reached only when the socket is closed and no listener is running. An
                        // open socket or an active listener skips the attempt.
                        Log(MethodBase.GetCurrentMethod().Name,
                            "Trying to re-establish signaler connection");
                        EstablishSignalerConnection();
                        // Success is judged from the socket state afterwards, because
                        // EstablishSignalerConnection logs failures instead of throwing.
                        if (signalerClientProvider.SocketOpened && signalerClientProvider.Listening)
                        {
                            // Reestablished Connection - Send Infrastructure
                            Log(MethodBase.GetCurrentMethod().Name,
                                "Connection re-established - Send Infrastructure");
                            // Sent synchronously while still holding the reconnection lock, with
                            // forceSend false. The account refresh that follows is only queued.
                            PortalSendInfrastructure(false);
                            // We will also refresh accounts managed by Cmc
                            SafeRefreshAccountsDetailsManagedByCmcAsync();
                        }
                    }
                }
            }
            catch (Exception ex) {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Raised by DataReceived on whichever thread the signaler client raises its data event.
        /// </summary>
        public event EventHandler<MspEventArgs> MspEventHandler;

        protected virtual void OnMspEvent(MspEventArgs e)
        {
            // Copying the delegate to a local means an unsubscribe between the null check and the
            // call cannot cause a NullReferenceException.
            EventHandler<MspEventArgs> handler = MspEventHandler;

            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void SaveAgentIdentification()
        {
            // Each call produces a new random GUID, so the agent gets a different identity every
            // time this runs.
            var agentId = Guid.NewGuid().ToString();

            Log(MethodBase.GetCurrentMethod().Name,
                $"Generated new Agent ID: {agentId}");

            var agentIdentification = new MspAgentIdentification
            {
                AgentId = agentId,
            };

            // The file is written before AgentId is set, so AgentId only holds an id that was
            // saved successfully.
            protectedDataFileProtector.SerializeAndProtect(agentIdentification,
                providerFactory.ProfileFolderProvider.MspAgentIdentification);

            AgentId = agentIdentification.AgentId;

            Log(MethodBase.GetCurrentMethod().Name, "Agent Identification Saved");
        }

        /// <summary>
        /// Clears AgentId, resets authentication, infrastructure and license state on the API
        /// client, and drops the socket. It then un-manages pools and blanks their stored
        /// passwords, deletes and recreates the working folders and token files, and retries that
        /// file step once. Callers must have started the provider, because it dereferences both
        /// clients.
        /// </summary>
        public void ResetMspState()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Resetting MSP state");
            AgentId = null;

            mspApiClientProvider.ResetAuthenticationDetails();
            mspApiClientProvider.ResetInfrastructure();
            signalerClientProvider.Disconnect();
            mspApiClientProvider.ResetSplaLicense();
            mspApiClientProvider.SetGlobalConfigManagedByVellaRel(false);


            // One unit of work holds every pool and credential change, and SaveChanges commits
            // them together after the loop.
            using (var configUIow = providerFactory.Config.GetConfigUow())
            {
                // Change all Backup locations for pools and credentials to uwmanaged
                foreach (var pool in configUIow.BackupLocationPools.GetMangedByCMC())
                {
                    // Each pool has its own try, so a failure on one pool is logged and the loop
                    // moves on to the next.
                    try
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Reseting the Pool ID " + pool.ID + " to unmanaged and clearing password ");
                        // Reset this field to it's default so it doesn't keep being delivered to the Agent (GetConfig)
                        configUIow.BackupLocationPools.ToggleIsCMCManaged(pool.ID, false);
                        // Only the first backup location of each pool is looked at. A pool with no
                        // locations, or whose first location is not a ServerBackupLocation, ends
                        // in the catch below.
                        var backup = pool.BackupLocations.First() as Vmb.SharedContracts.Data.Config.ServerBackupLocation;
                        if (backup.Credential != null)
                        {
                            // Keeps the credential id and username and replaces the password with
                            // an empty string.
                            var userAccountCredential = new Vmb.SharedContracts.Data.Config.UserAccountCredential(backup.Credential.ID, backup.Credential.Username, string.Empty);

                            configUIow.Credentials.Update(userAccountCredential);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Failed to Reset the Pool ID " + pool.ID + " to unmanaged and clearing password.", ex);
                    }
                }
                configUIow.SaveChanges();
            }

            // File cleanup is attempted twice. The first failure is logged and retried, and a
            // failure in the retry propagates to the caller.
            try
            {
                // Delete all files in msp folder
                DeleteDirectories();
                // The folders are recreated empty right after deletion, so later writes find them.
                CreateDirectories();

                // Deleting the identification file means the next LoadAgentMspId leaves AgentId
                // null.
                if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspAgentIdentification))
                {
                    FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspAgentIdentification);
                    Log(MethodBase.GetCurrentMethod().Name,
                        string.Format("File: {0} deleted", providerFactory.ProfileFolderProvider.MspAgentIdentification));
                }

                // Removing the token file also stops the constructor from auto-starting the
                // provider on the next run.
                DeleteTokens();
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "MSP Delete Persistent Data Failed. Re trying ....", ex);
                // Waits five seconds before repeating the same steps, which gives a transient file
                // lock time to clear.
                System.Threading.Thread.Sleep(5000);

                DeleteDirectories();
                CreateDirectories();

                if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspAgentIdentification))
                {
                    FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspAgentIdentification);
                    Log(MethodBase.GetCurrentMethod().Name,
                        string.Format("File: {0} deleted", providerFactory.ProfileFolderProvider.MspAgentIdentification));
                }

                DeleteTokens();
            }

            Log(MethodBase.GetCurrentMethod().Name, "MSP State Reset Successful");
        }

        public void EstablishSignalerConnectionAsync()
        {
            // Connect/Auth to signaler using signalerClientProvider
            try
            {
                // Unlike most async wrappers here, this one does not check Initialised. The
                // signaler client must exist before it is queued.
                Action delegateObj = EstablishSignalerConnection;

                delegateObj.BeginInvoke(EstablishSignalerConnectionCallback, delegateObj);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Failed to establish signaler connection", ex);
            }
        }

        /// <summary>
        /// Connect, handshake and start listening run in that order, each relying on the one
        /// before. A failure at any step is logged and not rethrown, so callers inspect
        /// SocketOpened and Listening afterwards.
        /// </summary>
        public void EstablishSignalerConnection()
        {
            if (!connecting)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Trying to connect");
                lock (signalerConnectionLock)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Lock aquired");
                    try
                    {
                        // Set only after the lock is acquired, and cleared in the finally block,
                        // so a failed attempt never blocks later ones.
                        connecting = true;
                        signalerClientProvider.Connect();
                        Log(MethodBase.GetCurrentMethod().Name, $"Connect OK");
                        signalerClientProvider.Handshake();
                        Log(MethodBase.GetCurrentMethod().Name, $"Handshake OK");
                        signalerClientProvider.StartListeningAsync();
                        Log(MethodBase.GetCurrentMethod().Name, $"Listen OK");
                    }
                    catch (Exception ex)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Exception while establishing connection", ex);
                    }
                    finally
                    {
                        connecting = false;
                        Log(MethodBase.GetCurrentMethod().Name, "Connecting set to false");
                    }
                }
                Log(MethodBase.GetCurrentMethod().Name, "Lock released");
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, "Already connecting");
            }
        }

        public void DisconnectSignalerConnection()
        {
            // Waits for any connect that is in progress before disconnecting.
            lock (signalerConnectionLock)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Lock aquired");
                signalerClientProvider.Disconnect();
            }
            Log(MethodBase.GetCurrentMethod().Name, "Lock released");
        }

        private void DeleteDirectories()
        {
            // Five working folders are deleted if present. MspFolderParent and TokensFolderParent
            // are left in place.
            if (FolderOp.Exists(providerFactory.ProfileFolderProvider.MspFolderOperationHistory))
            {
                FolderOp.Delete(providerFactory.ProfileFolderProvider.MspFolderOperationHistory);
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Directory: {0} deleted", providerFactory.ProfileFolderProvider.MspFolderOperationHistory));
            }

            if (FolderOp.Exists(providerFactory.ProfileFolderProvider.MspFolderDatabasesSync))
            {
                FolderOp.Delete(providerFactory.ProfileFolderProvider.MspFolderDatabasesSync);
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Directory: {0} deleted", providerFactory.ProfileFolderProvider.MspFolderDatabasesSync));
            }

            if (FolderOp.Exists(providerFactory.ProfileFolderProvider.MspFolderInstructions))
            {
                FolderOp.Delete(providerFactory.ProfileFolderProvider.MspFolderInstructions);
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Directory: {0} deleted", providerFactory.ProfileFolderProvider.MspFolderInstructions));
            }

            if (FolderOp.Exists(providerFactory.ProfileFolderProvider.MspFolderConnection))
            {
                FolderOp.Delete(providerFactory.ProfileFolderProvider.MspFolderConnection);
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Directory: {0} deleted", providerFactory.ProfileFolderProvider.MspFolderConnection));
            }

            if (FolderOp.Exists(providerFactory.ProfileFolderProvider.MspFolderErrorSync))
            {
                FolderOp.Delete(providerFactory.ProfileFolderProvider.MspFolderErrorSync);
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Directory: {0} deleted", providerFactory.ProfileFolderProvider.MspFolderErrorSync));
            }
        }

        private void CreateDirectories()
        {
            // Creates seven folders, each only when it is missing, so repeated calls are harmless.
            // The parent folder is created first.
            if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.MspFolderParent))
            {
                FolderOp.Create(providerFactory.ProfileFolderProvider.MspFolderParent);
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Created Directory: {0}", providerFactory.ProfileFolderProvider.MspFolderParent));
            }

            if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.MspFolderDatabasesSync))
            {
                FolderOp.Create(providerFactory.ProfileFolderProvider.MspFolderDatabasesSync);
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Created Directory: {0}", providerFactory.ProfileFolderProvider.MspFolderDatabasesSync));
            }

            if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.MspFolderInstructions))
            {
                FolderOp.Create(providerFactory.ProfileFolderProvider.MspFolderInstructions);
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Created Directory: {0}", providerFactory.ProfileFolderProvider.MspFolderInstructions));
            }

            if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.TokensFolderParent))
            {
                FolderOp.Create(providerFactory.ProfileFolderProvider.TokensFolderParent);
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Created Directory: {0}", providerFactory.ProfileFolderProvider.TokensFolderParent));
            }

            if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.MspFolderConnection))
            {
                FolderOp.Create(providerFactory.ProfileFolderProvider.MspFolderConnection);
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Created Directory: {0}", providerFactory.ProfileFolderProvider.MspFolderConnection));
            }

            if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.MspFolderOperationHistory))
            {
                FolderOp.Create(providerFactory.ProfileFolderProvider.MspFolderOperationHistory);
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Created Directory: {0}", providerFactory.ProfileFolderProvider.MspFolderOperationHistory));
            }

            if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.MspFolderErrorSync))
            {
                FolderOp.Create(providerFactory.ProfileFolderProvider.MspFolderErrorSync);
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Created Directory: {0}", providerFactory.ProfileFolderProvider.MspFolderErrorSync));
            }
        }

        private void DeleteTokens()
        {
            // Removes the login details, token and PKI files. Missing files are skipped.
            if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspAgentLoginDetails))
            {
                FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspAgentLoginDetails);
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("File: {0} deleted", providerFactory.ProfileFolderProvider.MspAgentLoginDetails));
            }

            if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspTokenPath))
            {
                FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspTokenPath);
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("File: {0} deleted", providerFactory.ProfileFolderProvider.MspTokenPath));
            }

            if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspPkiPath))
            {
                FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspPkiPath);
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("File: {0} deleted", providerFactory.ProfileFolderProvider.MspPkiPath));
            }
        }

        // Handle incoming settings, save to file and handle active mode changes
        private void DataReceived(object sender, DataEventArgs e)
        {
            // The default acknowledgement has type Unknown and Success. It is what gets sent if
            // the payload fails before the worker builds its own response.
            var ack = new InstructionResponse
            {
                RespondToInstructionId = e.Id,
                TargetClientId = e.SenderId,
                TargetClientType = e.SenderType,
                ResponseResult = ResponseResult.Success,
                RespondToInstructionType = InstructionType.Unknown
            };

            // A response goes out only when the worker's response names a target client. If
            // parsing fails before that point, nothing is sent, even though the acknowledgement is
            // marked Failure.
            bool sendResponse = false;

            try
            {
                // Recorded first, so a later failure still reports the instruction type that was
                // recognised.
                ack.RespondToInstructionType = payloadWorker.GetInstructionType(e.Payload);

                MspEventArgs mspEvent = payloadWorker.CreateMspEvent(e.Payload, e.Id, e.SenderId, e.SenderType);

                // For active mode updates, we increment the number of callers to active mode
                if (mspEvent.MspEventType == MspEventType.ActiveModeUpdatePayload)
                {
                    // The event content is a list of objects whose first element is the update
                    // instruction. Active true increments the count, and false decrements it
                    // without going below 0. For example, two enables followed by one disable
                    // leave ActiveMode at 1, which is still active.
                    if (((ActiveModeUpdateInstruction)((List<object>)new List<object> { (List<object>)mspEvent.MspEventContent }.First()).First()).Active)
                    {
                        signalerClientProvider.ActiveMode++;
                    }
                    else
                    {
                        if (signalerClientProvider.ActiveMode > 0)
                        {
                            signalerClientProvider.ActiveMode--;
                        }
                    }
                }

                // If we have to respond to the source of data back (eg. during Ping we will respond)
                if (!string.IsNullOrEmpty(mspEvent.InstructionResponse.TargetClientId))
                    sendResponse = true;

                // From here on, the worker's response replaces the default, so a failure after
                // this point marks the worker's response as failed.
                ack = mspEvent.InstructionResponse;

                if (mspEvent.KeepResponseActive)
                {
                    // Kept, keyed by instruction id, so it can be looked up or refreshed later. It
                    // expires once it goes unrefreshed for longer than the configured limit.
                    AddActiveInstructionResponse(ack);
                }

                // We have some data to be processed by agent, in this case We will raise the event and let agent or the any other component listening event to Process it.
                if (mspEvent.SendToAgentForFurtherProcessing)
                {
                    // Subscribers run synchronously on this thread. An exception from a subscriber
                    // lands in the catch below and turns the response into a failure.
                    OnMspEvent(mspEvent);
                }
            }
            catch (Exception ex)
            {
                ack.ResponseResult = ResponseResult.Failure;
                Log(MethodBase.GetCurrentMethod().Name,
                    "Payload was not recognised as a valid instruction - Ignoring instruction", ex);

                try
                {
                    // The exception is converted into an error payload for the response. If the
                    // mapping fails, the response keeps Failure with no error detail.
                    var mappedError = Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now, ex, string.Empty, Contracts.Data.Messages.ErrorMessageOperationType.Default, Contracts.Data.Messages.ErrorMessageSeverity.Error, false);

                    ack.ResponseError = CmcErrorNotificationMapper.Map(mappedError, Utilities.ProductName);
                }
                catch (Exception mapEx)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        "Unable to map exception in order to send back to Vellarel MSP API. We can only log error on client in this case", mapEx);
                }
            }
            finally
            {
                // In the finally block, so once a target client is known the response is sent
                // after both success and failure.
                if (sendResponse)
                {
                    SafePortalSendInstructionResponseAsync(ack);
                }
            }
        }

        // Regularly heartbeat to indicate connection
        private void SignalerTimerElapsedEvent(object sender, ElapsedEventArgs args)
        {
            if (signalerClientProvider.SocketOpened)
            {
                // Ticks can come more often than heartbeats are due. If SendHeartbeatMinutes were
                // 5 and the timer ticked every minute, a heartbeat would go out on every fifth
                // tick while the socket is open.
                if (DateTime.UtcNow.Subtract(lastHeartbeat).TotalMinutes >= Settings.SendHeartbeatMinutes)
                {
                    // The timestamp moves before the send, so a failing heartbeat is not retried
                    // until the next period.
                    lastHeartbeat = DateTime.UtcNow;
                    signalerClientProvider.Heartbeat();
                }
            }
        }

        // Regularly try to re-establish signaler connection
        // NOTE: DOES NOT RE-REGISTER WITH PORTAL (ONLY AUTHENTICATE IS CALLED)
        private void SignalerReconnectionTimerElapsedEvent(object sender, ElapsedEventArgs args)
        {
            // Authentication is renewed on every tick, even while the socket is open. An exception
            // here skips Reconnect for that tick.
            mspApiClientProvider.RenewAuthenticate();
            Reconnect();
        }

        // Regularly send Infrastructure
        private void InfrastructureTimerElapsedEvent(object sender, ElapsedEventArgs args)
        {
            // Forced on every tick, so a configuration change that raised no event still reaches
            // the portal.
            PortalSendInfrastructure(true); // send with server config in the evetn that it has changed, but an event was not aptured
        }

        private void LoadAgentMspId()
        {
            // With no identification file, AgentId stays null, and PortalTestConnection creates
            // one later.
            if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspAgentIdentification))
            {
                try
                {
                    var agentIdentification = protectedDataFileProtector.UnprotectAndDeserialize<MspAgentIdentification>(providerFactory.ProfileFolderProvider.MspAgentIdentification);

                    AgentId = agentIdentification.AgentId;
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Could not load Agent ID - Resetting MSP State", ex);
                    // An unreadable file resets all MSP state and deletes the file. An error sync
                    // record is then queued with a new id so the failure is reported.
                    ResetMspState();

                    mspApiClientProvider.AddErrorSync(new AgentSyncErrorInformation
                    {
                        Id = Guid.NewGuid().ToString(),
                        AgentSyncErrorType = AgentSyncErrorType.LoadAgentIdentificationFailure
                    });
                }
            }
        }

        /// <summary>
        /// Calling EndInvoke completes the asynchronous call and rethrows any exception from the
        /// work. The other callbacks below follow the same pattern, logging that exception and
        /// discarding any return value.
        /// </summary>
        private void EstablishSignalerConnectionCallback(IAsyncResult ar)
        {
            try
            {
                ((Action)ar.AsyncState).EndInvoke(ar);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Unhandled exception on Establish Signaler Connection End Invoke", ex);
            }
        }

        /// <summary>
        /// Ends the queued PortalGenerateAndSendPki call and logs any exception it threw.
        /// </summary>
        private void PortalGenerateAndSendPkcCallback(IAsyncResult ar)
        {
            try
            {
                ((PortalGenerateAndSendPkcDelegate)ar.AsyncState).EndInvoke(ar);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Unhandled exception on Authenticate End Invoke", ex);
            }
        }

        /// <summary>
        /// Ends the queued infrastructure send. The bool it returns is ignored.
        /// </summary>
        private void PortalSendInfrastructureCallback(IAsyncResult ar)
        {
            try
            {
                ((PortalSendInfrastructureDelegate)ar.AsyncState).EndInvoke(ar);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Unhandled exception on Send Infrastructure End Invoke", ex);
            }
        }

        /// <summary>
        /// Ends the queued infrastructure ping. The bool it returns is ignored.
        /// </summary>
        private void PortalSendInfrastructurePingCallback(IAsyncResult ar)
        {
            try
            {
                ((PortalSendInfrastructurePingDelegate)ar.AsyncState).EndInvoke(ar);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Unhandled exception on Send Infrastructure Ping End Invoke", ex);
            }
        }

        /// <summary>
        /// Ends the queued operation history upload. Its success flag is not passed on.
        /// </summary>
        private void PortalAddOperationHistoryCallback(IAsyncResult ar)
        {
            try
            {
                ((PortalAddOperationHistoryDelegate)ar.AsyncState).EndInvoke(ar);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Unhandled exception on Add Operation History EndInvoke", ex);
            }
        }

        /// <summary>
        /// Ends the queued free space alert. Its success flag is not passed on.
        /// </summary>
        private void PortalAddFreeSpaceAlertCallback(IAsyncResult ar)
        {
            try
            {
                ((PortalSafePortalAddFreeSpaceAlertDelegate)ar.AsyncState).EndInvoke(ar);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Unhandled exception on Add Free Space Alert EndInvoke", ex);
            }
        }

        /// <summary>
        /// Ends the queued instruction response send started by
        /// SafePortalSendInstructionResponseAsync.
        /// </summary>
        private void PortalAcknowledgeInstructionCallback(IAsyncResult ar)
        {
            try
            {
                ((PortalSendInstructionResponseDelegate)ar.AsyncState).EndInvoke(ar);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Unhandled exception on Acknowledge Instruction EndInvoke", ex);
            }
        }

        /// <summary>
        /// Records the response with the current local time as last activity. An id that is already
        /// present makes Add throw.
        /// </summary>
        public void AddActiveInstructionResponse(InstructionResponse instructionResponse)
        {
            lock (activeInstructionResponses)
            {
                activeInstructionResponses.Add(instructionResponse.RespondToInstructionId, new ActiveInstructionResponse(DateTime.Now, instructionResponse));
            }
        }

        /// <summary>
        /// Returns null for an unknown or expired id.
        /// </summary>
        public InstructionResponse GetActiveInstructionResponse(string id)
        {
            lock (activeInstructionResponses)
            {
                if (activeInstructionResponses.ContainsKey(id))
                {
                    return activeInstructionResponses[id].InstructionResponse;
                }
            }

            return null;
        }

        /// <summary>
        /// Unknown ids are ignored. The lock is re-entrant, so the expiry timer can call this while
        /// already holding it.
        /// </summary>
        public void RemoveActiveInstructionResponse(string id)
        {
            lock (activeInstructionResponses)
            {
                if (activeInstructionResponses.ContainsKey(id))
                {
                    activeInstructionResponses.Remove(id);
                }
            }
        }

        /// <summary>
        /// Refreshing the timestamp keeps the entry from being pruned by the expiry timer. Unknown
        /// ids are ignored.
        /// </summary>
        public void UpdateActiveInstructionResponseTimestamp(string id)
        {
            lock (activeInstructionResponses)
            {
                if (activeInstructionResponses.ContainsKey(id))
                    activeInstructionResponses[id].LastActiveTimestamp = DateTime.Now;
            }
        }

        private void ActiveInstructionsTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            lock (activeInstructionResponses)
            {
                // Ids are collected first and removed after the loop, because removing entries
                // from a SortedList while enumerating it throws.
                List<string> deleteList = new List<string>();

                foreach(KeyValuePair<string, ActiveInstructionResponse> pair in activeInstructionResponses)
                {
                    // An entry is expired once its idle time reaches the limit. With a limit of 30
                    // minutes, an entry last refreshed 31 minutes ago is removed, and one
                    // refreshed 29 minutes ago stays.
                    if (DateTime.Now.Subtract(pair.Value.LastActiveTimestamp).TotalMinutes >= Settings.ActiveInstructionResponseMaxMinutes)
                    {
                        deleteList.Add(pair.Value.InstructionResponse.RespondToInstructionId);
                    }
                }

                foreach(string id in deleteList.Distinct().ToList())
                {
                    RemoveActiveInstructionResponse(id);
                }
            }
        }

        // Log data if a logger is attached
        private void Log(string type, string text, Exception ex = null)
        {
            // After construction the logger is never null, so this guard only matters if the field
            // were left unset.
            if (logProvider == null)
            {
                return;
            }

            // The label is built from the runtime type name and the method name the caller passes
            // as type.
            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type, null), text);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type, null), text, ex);
            }

            // Messages are also echoed to the console when running interactively, for example as a
            // console host instead of a service.
            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }

        public void SendInstallationStatus(InstallationStatus status)
        {
            try
            {
                // Sends nothing while stopped. Failures are logged and never reach the caller.
                if (Initialised)
                {
                    mspApiClientProvider.SendInstallationStatus(status);
                }
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Failed to Send installation Status to Portal", ex);
            }
        }

        /// <summary>
        /// This function will ask to Portal for the Offsite Accounts which are associated with this agent,
        /// this response is received upon infrastructure sent. 
        /// </summary>
        public bool SafeRefreshAccountsDetailsManagedByCmcAsync()
        {
            // True means queued. The refreshed details reach listeners through
            // OnRefreshOffsiteLocationDetails when the queued work completes.
            if (Initialised)
            {
                try
                {
                    var delegateObj = new PortalRefreshAccountsDetailsManagedByCmcDelegate(RefreshAccountsDetailsManagedByCmc);

                    delegateObj.BeginInvoke(RefreshAccountsDetailsManagedByCmcCallback, delegateObj);

                    return true;
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Failed to Start Refresh Accounts details", ex);
                    return false;
                }
            }
            return false;
        }

        public void SendStorageStatistics(bool force)
        {
            // Forwards without checking Initialised, so it throws while stopped. The Safe variant
            // below also forwards directly.
            mspApiClientProvider.SendStorageStatistics(force);
        }

        public void SafeSendStorageStatistics(bool force)
        {
            mspApiClientProvider.SafeSendStorageStatistics(force);
        }

        /// <summary>
        /// Ends the queued account refresh and logs any exception from it.
        /// </summary>
        private void RefreshAccountsDetailsManagedByCmcCallback(IAsyncResult ar)
        {
            try
            {
                ((PortalRefreshAccountsDetailsManagedByCmcDelegate)ar.AsyncState).EndInvoke(ar);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Unhandled exception on Requesting Refresh Account Details EndInvoke", ex);
            }
        }

        /// <summary>
        /// This function will ask to Portal for the Offsite Accounts which are associated with this agent,
        /// this response is received upon infrastructure sent. 
        /// </summary>
        public void RefreshAccountsDetailsManagedByCmc()
        {
            // Listeners are invoked only when the client returns a non-null list. Having no
            // subscribers is handled by the null-conditional call.
            if (Initialised)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Starting Refresh of Offsite Backup Server Account ");
                var frefreshLocations = mspApiClientProvider.RefreshAccountsDetailsManagedByCmc();

                if (frefreshLocations != null)
                {
                    OnRefreshOffsiteLocationDetails?.Invoke(frefreshLocations);
                }
            }
        }

        /// <summary>
        /// Handler will update the Credentials into database for Offsite Locations (By updating BackupServer)
        /// </summary>
        public event Action<List<RefreshOffsiteLocationDetails>> OnRefreshOffsiteLocationDetails;

        #endregion Methods

        #region Delegates

        /// <summary>
        /// Each delegate mirrors the signature of the method it wraps, so BeginInvoke and EndInvoke
        /// can run that method and return its result to the matching callback.
        /// </summary>
        private delegate bool PortalAddOperationHistoryDelegate(List<Contracts.Data.Jobs.ArchivedJob> archivedJobs);

        private delegate void PortalGenerateAndSendPkcDelegate();

        private delegate void PortalRefreshAccountsDetailsManagedByCmcDelegate();

        private delegate bool PortalSafePortalAddFreeSpaceAlertDelegate(Contracts.Data.Jobs.ArchivedJob archivedJob);

        private delegate bool PortalSendInfrastructureDelegate(bool forceSend);

        private delegate bool PortalSendInfrastructurePingDelegate();

        private delegate bool PortalSendInstructionResponseDelegate(InstructionResponse ack);

        #endregion Delegates
    }
}
