/*
 * Tracks the agents connected over WCF and carries calls in both directions. Agents call in to
 * discover themselves, authenticate, report progress and settings loads, and sync history. Each
 * call finds its agent by matching the WCF session id. Server code reaches agents through static
 * methods that wrap each request as an AgentNotification and hand it to the static callback queue.
 * SendAgentNotification then delivers it over the agent's callback channel. All agent state is
 * static and shared by every session instance, so Start must create the queue before any queued
 * call is delivered rather than dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api.Epm;
using Lannoto.EndPointBackup.Contracts.Data.Results;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.EndPointBackup.JsonWebToken;
using Lannoto.EndPointBackup.Providers.Security;
using Lannoto.EndPointBackup.Providers.Manager.Config;
using WelleRix.Contracts.Dto.EndpointApi;
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService
{
    /// <summary>
    /// The WCF service that endpoint agents connect to. Each session is one ConnectedAgent, kept by
    /// endpoint id; calls to agents go through the callback queue, one at a time.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class EndpointManagerService : IEndpointManagerService
    {
        private static readonly ITraceSource Logger = ServiceTracing.InitTraceSource(ComponentNames.EndpointManagerService);
        /// <summary>
        /// Keyed by endpoint id, so at most one agent per endpoint is kept, and a newer discovery
        /// replaces the older entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConnectedAgent> connectedAgents = new ConcurrentDictionary<string, ConnectedAgent>();
        /// <summary>
        /// Null before Start and after Stop; Queue checks it and drops notifications while it is
        /// null.
        /// </summary>
        private static CallbackQueue callbackQueue;

        public static IUiFunctionsManager UiFunctionsProvider { get; set; }
        public static ICmcClientProvider CmcClientProvider { get; set; }
        public static IResultStore ResultStoreProvider { get; set; }
        public static Action<string, string, JobProgress> UpdateProgressEvent { get; set; }
        public static Action<EndpointCounts> UpdateEndpointCountsEvent { get; set; }

        #region Service lifetime

        public static void Start()
        {
            // Calling Start more than once keeps the queue that already exists.
            callbackQueue = callbackQueue ?? new CallbackQueue();
        }

        public static void Stop()
        {
            callbackQueue?.Close();
            callbackQueue = null;
        }

        public static void CloseAgentConnections()
        {
            // Each agent is closed at most once by this loop, by whichever caller's TryRemove
            // wins; an entry added while the loop runs may be left open.
            foreach (var endpointId in connectedAgents.Keys)
            {
                if (connectedAgents.TryRemove(endpointId, out var agent))
                {
                    agent.Close();
                }
            }
        }

        #endregion

        #region Agent operations

        public void SendHeartbeat()
        {
            // A heartbeat only logs an unknown session; it changes no agent state.
            if (CurrentAgent() == null)
            {
                Logger.Warn("Heartbeat from an agent that is not discovered");
            }
        }

        public void UpdateProgress(JobProgress jobProgress)
        {
            var agent = CurrentAgent();
            // Progress from a session with no discovered agent is ignored, so the event never sees
            // an unknown endpoint.
            if (agent != null)
            {
                UpdateProgressEvent?.Invoke(agent.EndpointInfo.Id, agent.EndpointInfo.MachineName, jobProgress);
            }
        }

        public void SettingsLoadedNotification(bool success, bool resetId = false)
        {
            var agent = CurrentAgent();
            if (agent == null)
            {
                return;
            }

            // A failed load still overwrites the status, but LatestSettingsLoadTime keeps its
            // earlier value.
            agent.AssignedPolicyStatus = success ? AssignedPolicyStatus.Assigned : AssignedPolicyStatus.FailedToAssign;
            if (success)
            {
                agent.LatestSettingsLoadTime = DateTime.UtcNow;
            }

            if (resetId)
            {
                // The reset goes through the queue, so it reaches the agent later as a
                // ResetEndpointId callback rather than during this call.
                Queue(AgentNotifType.ResetId, agent.EndpointInfo.Id, null);
            }
        }

        public ServiceReturnResult<int> Discover(EndpointDiscoveryInfo endpointDiscoveryDetails)
        {
            try
            {
                var configProvider = ConfigProvider.GetInstance();
                // Three cases: an id known to config reuses the stored info; an empty id gets a
                // new GUID; an unknown non-empty id is kept as sent and added to config.
                var endpointInfo = string.IsNullOrEmpty(endpointDiscoveryDetails.Id)
                    ? null
                    : configProvider.GetEndpointInfo(endpointDiscoveryDetails.Id, false);
                if (endpointInfo == null)
                {
                    endpointInfo = new EndpointInfo
                    {
                        Id = string.IsNullOrEmpty(endpointDiscoveryDetails.Id) ? Guid.NewGuid().ToString() : endpointDiscoveryDetails.Id,
                        EntityId = endpointDiscoveryDetails.EntityId,
                        MachineName = endpointDiscoveryDetails.MachineName,
                        PublicKey = endpointDiscoveryDetails.PublicKey
                    };
                    configProvider.AddEndpoint(endpointInfo);
                }

                var agent = new ConnectedAgent
                {
                    EndpointInfo = endpointInfo,
                    AgentVersion = endpointDiscoveryDetails.AgentVersion,
                    AgentPassword = endpointDiscoveryDetails.AgentPassword,
                    LatestSettingsLoadTime = endpointDiscoveryDetails.LatestSettingsLoadTime
                };
                // An agent already registered under this id is replaced here, not closed.
                connectedAgents.AddOrUpdate(endpointInfo.Id, agent, (id, old) => agent);
                Logger.Info($"Discovered endpoint {endpointInfo.Id}");

                // An unapproved endpoint is sent its identity (GenerateEndpointSettings' unapproved
                // settings), so that it connects again under the same id.
                LoadedEpSettingsProvidersHandler.AddSettingsChangeForEndpoint(endpointInfo, new SettingsChange
                {
                    ChangeType = ChangeType.GenerateSettings,
                    EndpointInfo = endpointInfo,
                    PushEndpointSettings = true,
                    GenerateEntityTokens = true
                });

                // Any exception, including one after the agent was registered above, turns into
                // Error with FailedHandshake.
                return new ServiceReturnResult<int>(Outcome.Ok, DiscoveryResult.Success);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to discover endpoint", ex);
                return new ServiceReturnResult<int>(Outcome.Error, DiscoveryResult.FailedHandshake);
            }
        }

        /// <summary>
        /// An approved agent receives a token naming its endpoint, which its later calls carry.
        /// </summary>
        public ServiceReturnResult<AgentContext> Authenticate()
        {
            // The token is issued only while the session's agent is approved; an unknown session
            // or an unapproved agent gets Error with no context.
            var agent = CurrentAgent();
            return agent != null && agent.IsApproved
                ? new ServiceReturnResult<AgentContext>(Outcome.Ok, new AgentContext { Jwt = AgentTokens().EncodeJsonWebToken(agent.EndpointInfo.Id, "agent", string.Empty, out _) })
                : new ServiceReturnResult<AgentContext>(Outcome.Error, null);
        }

        public ServiceReturnResult SyncOperationHistory(AgentContext agentContext, List<OperationHistory> operationHistoryList)
        {
            var agent = CurrentAgent();
            // All three checks must pass: a known session, a result store, and a token whose
            // subject is this agent's endpoint id.
            if (agent == null || ResultStoreProvider == null || !IsTokenOf(agent, agentContext))
            {
                return new ServiceReturnResult(Outcome.Error);
            }

            ResultStoreProvider.AddOperationHistoryList(operationHistoryList);
            return new ServiceReturnResult(Outcome.Ok);
        }

        /// <summary>
        /// An agent's connection test: it passes when the agent speaks this manager's protocol, and
        /// names the manager and its MSP.
        /// </summary>
        public ServiceReturnResult<TestEpmConnResult> TestEpmConnection(TestEpmConnInfo testEpmConnInfo)
        {
            var managerDetails = UiFunctionsProvider?.GetManagerDetails();
            // The outcome is Ok even when the versions differ; the mismatch is reported only
            // through EpmConnIssue. Without a UI provider both names stay null.
            return new ServiceReturnResult<TestEpmConnResult>(Outcome.Ok, new TestEpmConnResult
            {
                MspName = managerDetails?.MspName,
                MspManagerName = managerDetails?.ManagerName,
                EpmConnIssue = testEpmConnInfo?.ProtocolVersion == Common.Constants.AgentProtocolVersion ? EpmConnIssue.None : EpmConnIssue.InvalidVersion
            });
        }

        public void FinishedConnectToManager()
        {
            UpdateEndpointCountsEvent?.Invoke(GetEndpointCounts());
        }

        #endregion

        #region Calls to agents

        public static void SendAgentNotification(AgentNotification agentNotification)
        {
            // A missing or closed agent only logs a warning, unlike GetAgentCallback, which throws
            // in the same case.
            if (!connectedAgents.TryGetValue(agentNotification.AgentId, out var agent) || agent.IsChannelClosed())
            {
                Logger.Warn($"Agent {agentNotification.AgentId} is not connected, dropped {agentNotification.AgentNotifType}");
                return;
            }

            try
            {
                var callback = agent.AgentCallback;
                // NotifData is cast to the type each case expects; a wrong type throws inside the
                // try and is logged like a send failure. A type with no case sends nothing.
                switch (agentNotification.AgentNotifType)
                {
                    case AgentNotifType.AbortJob: callback.AbortJob((string)agentNotification.NotifData); break;
                    case AgentNotifType.StartBackup: callback.StartBackup((bool)agentNotification.NotifData); break;
                    case AgentNotifType.UpdateSettings: callback.UpdateSettings((FullEndpointSettings)agentNotification.NotifData); break;
                    case AgentNotifType.StartRestore: callback.StartRestore((RestoreDetails)agentNotification.NotifData); break;
                    case AgentNotifType.StopBackups: callback.StopBackups(); break;
                    case AgentNotifType.ContinueBackups: callback.ContinueBackups(); break;
                    case AgentNotifType.GenerateErrorReport: callback.GenerateErrorReport((ErrorReportDetails)agentNotification.NotifData); break;
                    case AgentNotifType.ResetId: callback.ResetEndpointId(); break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to send {agentNotification.AgentNotifType} to agent {agentNotification.AgentId}", ex);
            }
        }

        public static void StartBackup(string endpointId, bool manualBackup = false) => Queue(AgentNotifType.StartBackup, endpointId, manualBackup);

        /// <summary>
        /// For a restore, the agent is looked up by EndpointToRestore.MachineId, not by an
        /// EndpointInfo id.
        /// </summary>
        public static void StartRestore(RestoreDetails restoreDetails) => Queue(AgentNotifType.StartRestore, restoreDetails.EndpointToRestore.MachineId, restoreDetails);

        public static void AbortJob(string endpointId, string jobId) => Queue(AgentNotifType.AbortJob, endpointId, jobId);

        public static void GenerateErrorReport(ErrorReportDetails errorReportDetails) => Queue(AgentNotifType.GenerateErrorReport, errorReportDetails.EndpointId, errorReportDetails);

        public static void StopEndpointBackups(EndpointInfo endpointInfo) => Queue(AgentNotifType.StopBackups, endpointInfo.Id, null);

        public static void ContinueEndpointBackups(EndpointInfo endpointInfo) => Queue(AgentNotifType.ContinueBackups, endpointInfo.Id, null);

        public static void PushEndpointSettings(EndpointInfo endpointInfo, EndpointSettings endpointSettings, AzureSasLocationDetails sasLocation)
        {
            // sasLocation must not be null, since its Tokens are read before anything is queued.
            Queue(AgentNotifType.UpdateSettings, endpointInfo.Id,
                new FullEndpointSettings { EndpointSettings = endpointSettings, Tokens = sasLocation.Tokens });
        }

        private static void Queue(AgentNotifType type, string endpointId, object data)
        {
            if (callbackQueue == null)
            {
                Logger.Warn($"Service is stopped, dropped {type} for agent {endpointId}");
                return;
            }

            callbackQueue.QueueObject(new AgentNotification { AgentNotifType = type, AgentId = endpointId, NotifData = data });
        }

        #endregion

        #region Connected endpoints

        public static void UpdateConnectedEndpointInfo(EndpointInfo endpointInfo, string previousEndpointId)
        {
            // Moves the agent from its old key to the new one. For example, with previous "A" and
            // new "B", the agent under "A" ends up under "B", overwriting any agent already there.
            if (!string.IsNullOrEmpty(previousEndpointId) && connectedAgents.TryRemove(previousEndpointId, out var moved))
            {
                connectedAgents[endpointInfo.Id] = moved;
            }

            // The agent found here, whether moved or not, takes the new EndpointInfo.
            if (connectedAgents.TryGetValue(endpointInfo.Id, out var agent))
            {
                agent.EndpointInfo = endpointInfo;
            }
        }

        public static List<ConnectedAgentBrief> ListConnectedEndpoints(string entityId = null)
        {
            // A null entityId lists every connected agent; otherwise only agents of that entity
            // are listed.
            return connectedAgents.Values
                .Where(agent => entityId == null || agent.EndpointInfo.EntityId == entityId)
                .Select(agent => agent.ToConnectedAgentBrief())
                .ToList();
        }

        public static EndpointInfo GetConnectedEndpointInfo(string endpointId)
        {
            return connectedAgents.TryGetValue(endpointId, out var agent) ? agent.EndpointInfo : null;
        }

        internal static IAgentCallback GetAgentCallback(string endpointId)
        {
            // Throws rather than returning null, so callers get a usable callback or an exception.
            return connectedAgents.TryGetValue(endpointId, out var agent) && !agent.IsChannelClosed()
                ? agent.AgentCallback
                : throw new InvalidOperationException($"Endpoint {endpointId} is not connected");
        }

        public static void MarkEndpointsAsFailedToAssign(List<string> endpointIds)
        {
            foreach (var endpointId in endpointIds)
            {
                // Ids with no connected agent are skipped; only in-memory status changes, not
                // config.
                if (connectedAgents.TryGetValue(endpointId, out var agent))
                {
                    agent.AssignedPolicyStatus = AssignedPolicyStatus.FailedToAssign;
                }
            }
        }

        public static void HandleStartFromScratchRepair(string entityId, string endpointId)
        {
            var endpointInfo = ConfigProvider.GetInstance().GetEndpointInfo(endpointId, false);
            // The endpoint must exist in config and belong to the given entity; otherwise nothing
            // is queued.
            if (endpointInfo == null || endpointInfo.EntityId != entityId)
            {
                Logger.Warn($"Endpoint {endpointId} not found in entity {entityId}");
                return;
            }

            // Unlike discovery, this change forces realm selection and a backup once the new
            // settings are applied.
            LoadedEpSettingsProvidersHandler.AddSettingsChangeForEndpoint(endpointInfo, new SettingsChange
            {
                ChangeType = ChangeType.GenerateSettings,
                EndpointInfo = endpointInfo,
                PushEndpointSettings = true,
                ForceRealmSelection = true,
                ForceBackupAfterSettingsChange = true
            });
        }

        public static EndpointCounts GetEndpointCounts()
        {
            var managerVersion = typeof(EndpointManagerService).Assembly.GetName().Version;
            return new EndpointCounts
            {
                Total = ConfigProvider.GetInstance().GetEndpointCount(),
                Connected = connectedAgents.Count,
                NeedsUpdate = connectedAgents.Values.Count(agent =>
                    Version.TryParse(agent.AgentVersion, out var version) && version < managerVersion)
            };
        }

        /// <summary>
        /// A new provider is built on each call from the same two app settings, so tokens encoded
        /// by Authenticate decode in IsTokenOf.
        /// </summary>
        private static ITokenProvider AgentTokens() => new TokenProvider(new CryptographyProvider(),
            ConfigurationManager.AppSettings["JsonWebTokenEncryptionKey"], ConfigurationManager.AppSettings["JsonWebTokenHashingKey"]);

        private static bool IsTokenOf(ConnectedAgent agent, AgentContext agentContext)
        {
            try
            {
                // A null context, a token that fails to decode or any other exception gives false
                // instead of throwing.
                return AgentTokens().DecodeJsonWebToken(agentContext?.Jwt).Item2.Subject == agent.EndpointInfo.Id;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static ConnectedAgent CurrentAgent()
        {
            // Outside a WCF call SessionId is null, and the scan then matches only an agent whose
            // SessionId is null. The lookup scans every agent rather than using the dictionary
            // key.
            var sessionId = OperationContext.Current?.SessionId;
            return connectedAgents.Values.FirstOrDefault(agent => agent.SessionId == sessionId);
        }

        #endregion

        #region Cloud sync

        public static bool SyncData(bool resyncAll = false)
        {
            // Without a CMC client nothing is built or sent, and the result is false.
            if (CmcClientProvider == null)
            {
                return false;
            }

            // One summary is built for every endpoint in config, connected or not. The lookup done
            // for Version also sets agent, which then decides ConnectionStatus. A timestamp left
            // at the default DateTime is sent as null.
            var summaries = ConfigProvider.GetInstance().ListEndpoints().Select(endpoint => new EndpointAgentSummary
            {
                Id = endpoint.Id,
                Name = endpoint.MachineName,
                Version = connectedAgents.TryGetValue(endpoint.Id, out var agent) ? agent.AgentVersion : null,
                BackupPolicyId = endpoint.PolicyId,
                GroupLabelDescription = endpoint.GroupLabelName,
                LatestBackupTime = endpoint.LatestBackupTimestamp == default(DateTime) ? (DateTime?)null : endpoint.LatestBackupTimestamp,
                ConnectionStatus = agent != null ? EndpointAgentConnectionStatus.Connected : EndpointAgentConnectionStatus.Disconnected,
                Disabled = endpoint.IsEndpointDisabled()
            }).ToList();
            return CmcClientProvider.Infrastructure.SyncData(summaries, resyncAll);
        }

        /// <summary>
        /// Runs on the thread pool with resyncAll false; the returned bool is not passed on by the
        /// Task.
        /// </summary>
        public static Task SyncDataAsync() => Task.Run(() => SyncData());

        #endregion
    }
}
