/*
 * Registers and removes a job's authentication token through the agent custom-auth service. Each
 * public method opens a proxy connection with the connection manager's default connection details
 * and makes one service call inside the callback. It then checks the returned result code. Any
 * failure, whether from the connection, the call or a nonzero result, is traced and replaced by an
 * exception that carries only a fixed error code, so callers see that code string rather than the
 * underlying cause.
 */
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.CustomAuth.Interface;
using System;
using System.Reflection;

namespace Lannoto.Providers.Deduplication.Providers.Retention
{
    public class DedupServiceAdminTokens : IDedupServiceAdminTokens
    {
        private readonly IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper;

        private readonly IConnectionManager connectionManager;

        /// <summary>
        /// Both dependencies are required. A null argument fails construction at once instead of
        /// surfacing later as a NullReferenceException inside a token call.
        /// </summary>
        public DedupServiceAdminTokens(IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper, IConnectionManager connectionManager)
        {
            if (agentCustomAuthProxyHelper == null)
            {
                throw new ArgumentNullException(nameof(agentCustomAuthProxyHelper));
            }
            if (connectionManager == null)
            {
                throw new ArgumentNullException(nameof(connectionManager));
            }
            this.agentCustomAuthProxyHelper = agentCustomAuthProxyHelper;
            this.connectionManager = connectionManager;
        }

        public void AddAuthToken(string jobId, string authToken, ILogProvider logProvider)
        {
            // Declared outside the lambda so the callback can assign it and the result can be
            // checked after OpenConnection returns. If the callback never runs, it stays null, the
            // check below throws, and the catch converts that exception as well.
            ServiceReturn serviceReturn = null;
            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.Unknown), (IAgentCustomAuthService proxy) =>
                {
                    serviceReturn = proxy.DedupServiceAddJobToken(jobId, authToken);
                });
                // Only zero counts as success. A result of 5, for example, raises an
                // InvalidOperationException with the message "Call failed with result 5", which
                // the catch below immediately replaces with the coded exception.
                if (serviceReturn.ReturnResult != 0)
                {
                    throw new InvalidOperationException(string.Format("Call failed with result {0}", serviceReturn.ReturnResult));
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not get job id " + jobId + " token", ex);
                throw new Exception("ALTERR_DEDUPSERVICETOKENS_001");
            }
        }

        public void RemoveAuthToken(string jobId, string authToken, ILogProvider logProvider)
        {
            ServiceReturn serviceReturn = null;
            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.Unknown), delegate (IAgentCustomAuthService proxy)
                {
                    serviceReturn = proxy.DedupServiceRemoveJobToken(jobId, authToken);
                });
                if (serviceReturn.ReturnResult != 0)
                {
                    throw new InvalidOperationException(string.Format("Call failed with result {0}", serviceReturn.ReturnResult));
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not remove job id " + jobId + " token", ex);
                // Works the same way as AddAuthToken, differing only in the service call and the
                // error code ALTERR_DEDUPSERVICETOKENS_002, which lets callers tell a failed
                // removal from a failed add.
                throw new Exception("ALTERR_DEDUPSERVICETOKENS_002");
            }
        }
    }
}
