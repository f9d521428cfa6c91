/*
 * Adds and removes a store auth token for a job by calling the agent custom auth service. Each
 * call goes over the connection manager's default connection with a medium timeout. Each method
 * opens the connection through the proxy helper and stores the service reply in a local variable
 * from inside the delegate. Any result other than Success counts as a failure. Every failure,
 * including connection errors, is traced to the supplied log provider and replaced by a plain
 * Exception that carries only a fixed error code.
 */
using System;
using System.Reflection;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class StoreAuthTokenProvider : IStoreAuthTokenProvider
    {
        readonly IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper;
        readonly IConnectionManager connectionManager;

        /// <summary>
        /// Both dependencies are required, and a null one fails construction with an
        /// ArgumentNullException naming it.
        /// </summary>
        public StoreAuthTokenProvider(IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper, IConnectionManager connectionManager)
        {
            if(agentCustomAuthProxyHelper == null)
                throw new ArgumentNullException("agentCustomAuthProxyHelper");
            if (connectionManager == null)
                throw new ArgumentNullException("connectionManager");
            this.agentCustomAuthProxyHelper = agentCustomAuthProxyHelper;
            this.connectionManager = connectionManager;
        }

        public void AddAuthToken(string jobId, string authToken, ILogProvider logProvider)
        {
            ServiceReturn response = null;
            try
            {
                agentCustomAuthProxyHelper.OpenConnection(
                   connectionManager.GetDefaultConnectionDetails(),
                   delegate(IAgentCustomAuthService proxy)
                   {
                       response = proxy.AddStoreAuthToken(jobId, authToken);
                   },
                   null,
                   ServiceTimeoutType.Medium
                   );

                // The response is read only after OpenConnection returns. If the delegate never
                // set it, this dereference throws and the catch below treats that like any other
                // failure.
                if (response.ReturnResult != ServiceReturnResult.Success)
                {
                    throw new InvalidOperationException(string.Format("Call failed with result {0}", response.ReturnResult));
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not get job id " + jobId + " token", ex);
                // The caught exception is only logged, so callers get just the _001 code while the
                // details stay in the trace.
                throw new Exception("ALTERR_DEDUPSERVICETOKENS_001");
            }
        }


        public void RemoveAuthToken(string jobId, string authToken, ILogProvider logProvider)
        {
            ServiceReturn response = null;
            try
            {
                agentCustomAuthProxyHelper.OpenConnection(
                    connectionManager.GetDefaultConnectionDetails(),
                    delegate(IAgentCustomAuthService proxy)
                    {
                        response = proxy.RemoveStoreAuthToken(jobId, authToken);
                    },
                    null,
                    ServiceTimeoutType.Medium
                    );

                // This is the same check as in AddAuthToken, and any failure here surfaces as the
                // _002 code instead.
                if (response.ReturnResult != ServiceReturnResult.Success)
                {
                    throw new InvalidOperationException(string.Format("Call failed with result {0}", response.ReturnResult));
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not remove job id " + jobId + " token", ex);
                throw new Exception("ALTERR_DEDUPSERVICETOKENS_002");
            }
        }
    }
}
