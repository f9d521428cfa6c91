/*
 * Registers and removes per-job store authentication tokens on a remote agent service. Each call
 * opens a proxy connection using the default Windows connection details from the connection
 * manager, passes the job ID as a string together with the token, and checks the service result.
 * Any failure, whether from the connection or from a result other than Success, is traced with the
 * original exception. The caller then gets a coded exception, with one code for adds and another
 * for removes. The ServiceAuthDetails overloads only unpack the job ID and token and call the Guid
 * overloads.
 */
using System;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Store.Services.Contracts;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class RemoteSblAuthTokenProvider : IAuthTokenManager
    {
        private readonly IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper;
        private readonly IConnectionManager connectionManager;
        public readonly ITraceSource Tracer;

        public RemoteSblAuthTokenProvider(
            IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper,
            IConnectionManager connectionManager,
            ITraceSource tracer)
        {
            // Every dependency is required, so a null argument fails construction at once instead
            // of on the first token call.
            this.agentCustomAuthProxyHelper = agentCustomAuthProxyHelper ??
                                              throw new ArgumentNullException(nameof(agentCustomAuthProxyHelper));
            this.connectionManager =
                connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            Tracer = tracer ?? throw new ArgumentNullException(nameof(tracer));
        }

        public void AddToken(Guid jobId, string authToken)
        {
            Tracer.Debug($"Adding job {jobId} auth token", this);
            // The proxy callback writes the service result here, and the check below reads it
            // after OpenConnection has returned.
            ServiceReturn serviceReturn = null;
            try
            {
                agentCustomAuthProxyHelper.OpenConnection(
                    connectionManager.GetDefaultConnectionDetails(HostOperatingSystemType.WindowsGeneric),
                    (proxy) =>
                    {
                        serviceReturn = proxy.AddStoreAuthToken(jobId.ToString(), authToken);
                    },
                    null,
                    ServiceTimeoutType.Long,
                    false);

                // A reply other than Success is turned into an exception so it takes the same
                // catch path as a connection failure.
                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    throw new InvalidOperationException($"Call failed with result {serviceReturn.ReturnResult}");
            }
            catch (Exception ex)
            {
                Tracer.Error($"Could not add job {jobId} auth token", ex, this);
                // The caller sees only this code; the original exception and the job ID are kept
                // only in the trace written just above.
                throw new Exception("ALTERR_DEDUPSERVICETOKENS_001");
            }
        }

        public void AddToken(ServiceAuthDetails authDetails)
        {
            AddToken(authDetails.JobId, authDetails.AuthToken);
        }

        public void RemoveToken(Guid jobId, string authToken)
        {
            Tracer.Debug($"Removing job {jobId} auth token", this);
            ServiceReturn serviceReturn = null;
            try
            {
                agentCustomAuthProxyHelper.OpenConnection(
                    connectionManager.GetDefaultConnectionDetails(HostOperatingSystemType.WindowsGeneric),
                    (proxy) =>
                    {
                        serviceReturn = proxy.RemoveStoreAuthToken(jobId.ToString(), authToken);
                    },
                    null,
                    ServiceTimeoutType.Long,
                    false);

                // Same result check as AddToken, so removal failures also end in the catch below,
                // with their own code.
                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    throw new InvalidOperationException($"Call failed with result {serviceReturn.ReturnResult}");
            }
            catch (Exception ex)
            {
                Tracer.Error($"Could not remove job {jobId} auth token", ex, this);
                throw new Exception("ALTERR_DEDUPSERVICETOKENS_002");
            }
        }

        public void RemoveToken(ServiceAuthDetails authDetails)
        {
            RemoveToken(authDetails.JobId, authDetails.AuthToken);
        }
    }
}
