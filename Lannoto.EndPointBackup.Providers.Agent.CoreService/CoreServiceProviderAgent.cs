/*
 * Serves the agent's console over WCF, and every operation runs through Call, which turns a thrown
 * exception into a Failed result, so the client gets its errors as data and not as a fault. Status
 * events come in through the two static handlers, wait on CallbackQueueAgent, and that queue's
 * thread calls SendToAllClients, which walks the clients that SubscribeToCallback recorded. A call
 * made while a provider property is still null throws inside Call and comes back as Failed.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Api.Epm;
using Lannoto.EndPointBackup.Contracts.Data.Manager;
using Lannoto.EndPointBackup.Contracts.Data.Results;
using Lannoto.EndPointBackup.Contracts.Interfaces;

namespace Lannoto.EndPointBackup.Providers.Agent.CoreService
{
    /// <summary>
    /// The agent's core service for its console, one instance per client session. Each call goes
    /// to the agent's UI functions or its controller, which the plugin sets before the host opens;
    /// a failure is returned as a Failed outcome. Subscribed clients get the status events.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class CoreServiceProviderAgent : ICoreServiceAgent
    {
        /// <summary>
        /// Static, so it is shared by all sessions. It keeps each client's instance context next to
        /// its callback channel so that CloseClientConnections can abort that session.
        /// </summary>
        static readonly ConcurrentDictionary<string, (IClientCallbackAgent Callback, InstanceContext Context)> clients =
            new ConcurrentDictionary<string, (IClientCallbackAgent, InstanceContext)>();

        public static IUIFunctionsAgent UiFunctionsProvider { get; set; }

        public static IEndpointAgentController EndpointAgentController { get; set; }

        /// <summary>
        /// Has the (sender, value) shape of an event handler. The value is only queued, so the
        /// thread that raised the event returns at once.
        /// </summary>
        public static void EpmConnectionStateEvent(object sender, EpmConnectionState epmConnectionState) => CallbackQueueAgent.GetInstance().QueueObject(epmConnectionState);

        public static void OnNotificationEvent(object sender, NotificationDetailsBrief notificationDetailsBrief) => CallbackQueueAgent.GetInstance().QueueObject(notificationDetailsBrief);

        public static void CloseClientConnections()
        {
            // Works on a snapshot of the keys. TryRemove fails when SendToAllClients has already
            // dropped that client, so each context is aborted by at most one caller.
            foreach (string sessionId in clients.Keys.ToList())
            {
                if (clients.TryRemove(sessionId, out var client))
                {
                    // Abort tears the session down at once rather than closing it in an orderly
                    // way.
                    client.Context?.Abort();
                }
            }
        }

        /// <summary>
        /// A client whose callback fails has gone away: it is dropped.
        /// </summary>
        internal static void SendToAllClients(Action<IClientCallbackAgent> callback)
        {
            // Works on a snapshot, so a client that subscribes during delivery gets only the next
            // event.
            foreach (var client in clients.ToList())
            {
                try
                {
                    // Runs on the queue's thread, one client after another, so a client whose
                    // callback throws affects only its own delivery.
                    callback(client.Value.Callback);
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Dropping client " + client.Key + " after a failed callback.", ex);
                    clients.TryRemove(client.Key, out _);
                }
            }
        }

        /// <summary>
        /// CallerMemberName fills operation with the name of the calling service method, so a
        /// failed Login is traced as "Login failed.".
        /// </summary>
        static ServiceReturnResult<T> Call<T>(Func<T> call, [CallerMemberName] string operation = null)
        {
            try
            {
                return new ServiceReturnResult<T>(Outcome.Successful, call());
            }
            catch (LannotoError error)
            {
                Tracer.Error(operation + " failed.", error);
                // Only a LannotoError travels back to the client inside the result. Any other
                // exception is traced, and the client sees only Failed.
                return new ServiceReturnResult<T>(Outcome.Failed, default(T), error);
            }
            catch (Exception ex)
            {
                Tracer.Error(operation + " failed.", ex);
                return new ServiceReturnResult<T>(Outcome.Failed, default(T));
            }
        }

        static ServiceReturnResult Call(Action call, [CallerMemberName] string operation = null)
        {
            // The action is wrapped as a function that returns true so it can reuse the generic
            // path. The non-generic result keeps only the outcome.
            var result = Call(() => { call(); return true; }, operation);
            return result.Outcome == Outcome.Successful ? new ServiceReturnResult(Outcome.Successful) : new ServiceReturnResult(Outcome.Failed);
        }

        public ServiceReturnResult<UserDetails> Login(LoginCredentials loginCredentials) => Call(() => UiFunctionsProvider.Login(loginCredentials));

        public ServiceReturnResult<string> GetMachineName() => Call(() => UiFunctionsProvider.GetMachineName());

        public ServiceReturnResult<string> RetrieveProductVersion() => Call(() => UiFunctionsProvider.RetrieveProductVersion());

        /// <summary>
        /// Registers the calling session for the status events.
        /// </summary>
        public void SubscribeToCallback()
        {
            OperationContext context = OperationContext.Current;
            if (context != null)
            {
                // A binding without sessions gives a null SessionId, and a random key then keeps
                // each such subscription apart. The same session subscribing again replaces its
                // own entry.
                clients[context.SessionId ?? Guid.NewGuid().ToString()] = (context.GetCallbackChannel<IClientCallbackAgent>(), context.InstanceContext);
            }
        }

        public ServiceReturnResult<OperationHistory> GetLastSuccessfulBackup() => Call(() => UiFunctionsProvider.GetLastSuccessfulBackup());

        public ServiceReturnResult<OsVersionInfo> GetLocalOsVersionInfo() => Call(() => UiFunctionsProvider.GetLocalOsVersionInfo());

        public ServiceReturnResult<bool> IsLocalAddress(string address) => Call(() => UiFunctionsProvider.IsLocalAddress(address));

        public ServiceReturnResult<bool> IsEndpointApproved() => Call(() => EndpointAgentController.IsEndpointApproved());

        public ServiceReturnResult<DateTime?> GetNextBackupTime() => Call(() => UiFunctionsProvider.GetNextBackupTime());

        /// <summary>
        /// An asynchronous reconnect only starts, so its reason is None.
        /// </summary>
        public ServiceReturnResult<FailureReason> ReconnectToManager(bool async) => Call(() =>
        {
            if (async)
            {
                EndpointAgentController.ConnectToEndpointManagerAsync(true);
                return FailureReason.None;
            }
            // A synchronous reconnect returns the reason that the controller reports.
            return EndpointAgentController.ConnectToEndpointManager(false, true);
        });

        public ServiceReturnResult<EpmConnectionState> GetEpmConnectionState() => Call(() => EndpointAgentController.GetLatestEpmConnectionState());

        public ServiceReturnResult<EndpointManagerMspSettings> GetCachedMspDetails() => Call(() => UiFunctionsProvider.GetCachedMspDetails());

        public ServiceReturnResult<TestEpmConnResult> TestEpmConnection(string accessKey, string endpointManagerAddress) => Call(() => EndpointAgentController.TestEpmConnection(accessKey, endpointManagerAddress));

        public ServiceReturnResult<bool> SetConnectionSettings(EpmConnSettingsBrief epmSettings) => Call(() => EndpointAgentController.SetConnectionSettings(epmSettings));

        public ServiceReturnResult SetEndpointManagerAddress(string managerAddress) => Call(() => EndpointAgentController.SetEndpointManagerAddress(managerAddress));

        public ServiceReturnResult SetGroupLabel(string groupLabel) => Call(() => EndpointAgentController.SetGroupLabel(groupLabel));

        public ServiceReturnResult SetBackupPolicy(string backupPolicy) => Call(() => EndpointAgentController.SetBackupPolicy(backupPolicy));

        public ServiceReturnResult ClearConfig() => Call(() => EndpointAgentController.ClearConfig());

        public ServiceReturnResult GenerateErrorReport(ErrorReportDetails errorReportDetails, string directory) => Call(() => UiFunctionsProvider.GenerateErrorReport(errorReportDetails, directory));
    }
}
