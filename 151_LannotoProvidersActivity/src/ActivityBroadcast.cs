/*
 * Forwards job progress lists and keep-alive job ID lists to a remote service, reached through the
 * connection that connectionManager returns for a null agent ID. Each method follows the same
 * path: look up the connection, treat a missing connection as success, open a proxy with
 * proxyHelper, make one service call inside the callback, and map the ServiceReturn result to a
 * bool. The instance holds no state beyond its three injected dependencies, so the methods can be
 * called in any order. Exceptions thrown inside each try block are traced through logProvider and
 * reported as false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Activity;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.CustomAuth.Interface;

namespace Lannoto.Providers.Activity
{
    [SuppressMessage("ReSharper", "UsageOfDefaultStructEquality")]
    [SuppressMessage("ReSharper", "ConvertIfStatementToNullCoalescingAssignment")]
    public class ActivityBroadcast : IActivityBroadcast
    {
        private readonly IConnectionManager connectionManager;
        private readonly IProxyHelper<IAgentCustomAuthService> proxyHelper;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Rejects null for each dependency, so the broadcast methods can use the fields without
        /// checking them.
        /// </summary>
        public ActivityBroadcast(IConnectionManager connectionManager, IProxyHelper<IAgentCustomAuthService> proxyHelper, ILogProvider logProvider)
        {
            if (connectionManager == null)
            {
                throw new ArgumentNullException(nameof(connectionManager));
            }
            if (proxyHelper == null)
            {
                throw new ArgumentNullException(nameof(proxyHelper));
            }
            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }

            this.connectionManager = connectionManager;
            this.proxyHelper = proxyHelper;
            this.logProvider = logProvider;
        }

        /// <inheritdoc />
        public bool BroadcastReplace(List<ProgressContainer> progressContainers)
        {
            try
            {
                // The connection is looked up on every call rather than stored, so each broadcast
                // uses whatever connectionManager returns at that moment.
                IServiceConnectionDetails managedByServiceConnectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(null);

                if (managedByServiceConnectionDetails == null)
                {
                    // A null connection leaves nothing to send to, so the call counts as a success
                    // and the remote service is not contacted.
                    return true; // Managed By Agent not being used
                }

                // Starts as UnknownError so that, if OpenConnection returns without running the
                // callback, the method reports false instead of a success it never received.
                ServiceReturn serviceReturn = new ServiceReturn(ServiceReturnResult.UnknownError);

                // The callback's assignment to serviceReturn is read on the next line, so this
                // depends on OpenConnection running the callback before it returns.
                proxyHelper.OpenConnection(managedByServiceConnectionDetails, agentCustomAuth => { serviceReturn = agentCustomAuth.BroadcastReplace(progressContainers); });
                return serviceReturn.ReturnResult == ServiceReturnResult.Success;
            }
            catch (Exception ex)
            {
                // The label combines the runtime type name with the current method name, so traces
                // from the four methods can be told apart.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodInfo.GetCurrentMethod().Name), ex);
            }
            return false;
        }

        /// <inheritdoc />
        public bool BroadcastUpdate(List<ProgressContainer> progressContainers)
        {
            try
            {
                IServiceConnectionDetails managedByServiceConnectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(null);

                if (managedByServiceConnectionDetails == null)
                {
                    return true; // Managed By Agent not being used
                }

                ServiceReturn serviceReturn = new ServiceReturn(ServiceReturnResult.UnknownError);

                // Same sequence as BroadcastReplace; only the remote operation differs.
                proxyHelper.OpenConnection(managedByServiceConnectionDetails, agentCustomAuth => { serviceReturn = agentCustomAuth.BroadcastUpdate(progressContainers); });
                return serviceReturn.ReturnResult == ServiceReturnResult.Success;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodInfo.GetCurrentMethod().Name), ex);
            }
            return false;
        }

        /// <inheritdoc />
        public bool BroadcastRemove(List<ProgressContainer> progressContainers)
        {
            try
            {
                IServiceConnectionDetails managedByServiceConnectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(null);

                if (managedByServiceConnectionDetails == null)
                {
                    return true; // Managed By Agent not being used
                }

                ServiceReturn serviceReturn = new ServiceReturn(ServiceReturnResult.UnknownError);

                // Same sequence as BroadcastReplace; only the remote operation differs.
                proxyHelper.OpenConnection(managedByServiceConnectionDetails, agentCustomAuth => { serviceReturn = agentCustomAuth.BroadcastRemove(progressContainers); });
                return serviceReturn.ReturnResult == ServiceReturnResult.Success;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodInfo.GetCurrentMethod().Name), ex);
            }
            return false;
        }

        /// <inheritdoc />
        public bool BroadcastKeepAlive(List<string> jobIds, out List<string> missingJobIds)
        {
            // Assigned before the try so the out parameter holds an empty list on every return
            // path, including the no-connection result and any caught exception.
            missingJobIds = new List<string>();
            try
            {
                IServiceConnectionDetails managedByServiceConnectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(null);

                if (managedByServiceConnectionDetails == null)
                {
                    // The caller gets true with the empty list from above, so it sees no missing
                    // jobs.
                    return true; // Managed By Agent not being used
                }

                // The generic form carries the list that the service returns alongside the result
                // code.
                ServiceReturn<List<string>> serviceReturn = new ServiceReturn<List<string>>(ServiceReturnResult.UnknownError);

                proxyHelper.OpenConnection(managedByServiceConnectionDetails, agentCustomAuth => { serviceReturn = agentCustomAuth.BroadcastKeepAlive(jobIds); });

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    // The service's list is passed back only on Success; on any other result the
                    // caller gets false and still holds the empty list.
                    missingJobIds = serviceReturn.ReturnData;
                    return true;
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodInfo.GetCurrentMethod().Name), ex);
            }
            return false;
        }
    }
}
