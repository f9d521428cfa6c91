/*
 * Client call that sends a session's list of entity retention policies to the offsite server and
 * returns the server's base response. It goes through the inherited connection helper.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Client;
using Lannoto.Obs.SharedContracts;
using Lannoto.Providers.OffsiteServer.Client.ProxyHelpers;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.AosV7.Wcf.Service.Interfaces;

namespace Lannoto.Providers.OffsiteServer.Client.ClientProxies
{
    public class ConfigurationProxy 
        : BaseProxy, IConfigurationProxy
    {
        public ConfigurationProxy(ProxyClientConfig proxyClientConfig, ILogProvider logProvider)
            : base(proxyClientConfig, logProvider)
        {
        }

        public BaseResponse UpdateRetentionPolicy(
            ControlConnectionDetails connectionDetails, List<EntityRetentionPolicy> retentionPolicies, string sessionId)
        {
            BaseResponse response = null;

            // response stays null unless the callback runs; it uses the Long timeout like the
            // other control calls.
            this.offsiteServerProxy.OpenConnection(connectionDetails, (serviceProxy) =>
            {
                // The policy list is passed to the server as given. The server call takes the
                // session id first, unlike this method, which takes it last.
                response = ((IOffsiteServerRestService)serviceProxy).UpdateRetentionPolicies(sessionId, retentionPolicies);
            }, null, ServiceTimeoutType.Long);

            return response;
        }
    }
}
