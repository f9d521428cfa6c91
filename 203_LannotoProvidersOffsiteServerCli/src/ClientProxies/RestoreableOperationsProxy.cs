/*
 * Sends a restore-details request over the offsite server's control channel through the connection
 * helper inherited from BaseProxy, and returns the service's reply.
 */
using System.ServiceModel;
using Lannoto.AosV7.Wcf.Service.Interfaces;
using Lannoto.Base.Utilities.Wcf;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Client;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.OffsiteServer.Client.ProxyHelpers;
using ServiceTimeoutType = Lannoto.Obs.SharedContracts.Service.Data.Connection.ServiceTimeoutType;

namespace Lannoto.Providers.OffsiteServer.Client.ClientProxies
{
    public class RestoreableOperationsProxy : BaseProxy, IRestoreableOperationsProxy
    {
        public RestoreableOperationsProxy(ProxyClientConfig proxyClientConfig, ILogProvider logProvider) :
            base(proxyClientConfig, logProvider)
        {
        }

        /// <summary>
        /// The call runs inside the callback given to OpenConnection with the Medium timeout set,
        /// and its result leaves through the captured response, which stays null if the callback
        /// never assigns it. The proxy is cast to IOffsiteServerRestService, so a proxy lacking
        /// that interface throws InvalidCastException.
        /// </summary>
        public RestoreDetailsResponse GetRestoreDetails(ControlConnectionDetails connectionDetails,
            RestoreDetailsRequest restoreDetailsRequest, string sessionId)
        {
            RestoreDetailsResponse response = null;
            this.offsiteServerProxy.OpenConnection(connectionDetails,
                delegate (IOffsiteServerService serviceProxy)
                {
                    response = ((IOffsiteServerRestService) serviceProxy).GetRestoreDetails(sessionId, restoreDetailsRequest);
                }, null, ServiceTimeoutType.Medium);
            return response;
        }
    }
}
