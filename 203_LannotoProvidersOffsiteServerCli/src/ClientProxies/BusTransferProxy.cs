/*
 * Client call that asks the offsite server to start a bus transfer for a session and returns the
 * server's response. It opens a connection through the inherited helper.
 */
using Lannoto.AosV7.Wcf.Service.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Client;
using Lannoto.Providers.OffsiteServer.Client.ProxyHelpers;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Providers.OffsiteServer.Client.ClientProxies
{
    public class BusTransferProxy
        : BaseProxy, IBusTransferProxy
    {
        public BusTransferProxy(ProxyClientConfig proxyClientConfig, ILogProvider logProvider)
            : base(proxyClientConfig, logProvider)
        {
        }

        public StartBusTransferResponse Start(ControlConnectionDetails connectionDetails, string sessionId)
        {
            StartBusTransferResponse response = null;

            // The callback assigns response, so null is returned if it never runs; the Long
            // timeout is chosen for this call.
            this.offsiteServerProxy.OpenConnection(connectionDetails, (serviceProxy) =>
            {
                // The callback's argument is cast to the REST service interface, so the helper
                // must hand over an object that implements it.
                response = ((IOffsiteServerRestService)serviceProxy).StartBusTransfer(sessionId);
            }, null, ServiceTimeoutType.Long);

            return response;
        }
    }
}
