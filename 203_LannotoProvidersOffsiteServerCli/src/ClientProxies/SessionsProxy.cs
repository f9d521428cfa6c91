/*
 * Starts and ends sessions on the offsite server over the control channel. Each method opens a
 * connection through the helper inherited from BaseProxy with the Medium timeout set, calls the
 * REST contract inside the callback, and returns what the callback assigned.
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
    public class SessionsProxy : BaseProxy, ISessionsProxy
    {
        public SessionsProxy(ProxyClientConfig proxyClientConfig, ILogProvider logProvider) :
            base(proxyClientConfig, logProvider)
        {
        }

        public SessionResponse StartSession(ControlConnectionDetails connectionDetails, SessionDetails sessionDetails)
        {
            // Captured by the callback below; returned as null whenever the callback does not
            // reach the assignment.
            SessionResponse response = null;
            offsiteServerProxy.OpenConnection(connectionDetails,
                delegate (IOffsiteServerService serviceProxy)
                {
                    // The proxy must also implement IOffsiteServerRestService, or this cast throws
                    // InvalidCastException inside the callback.
                    response = ((IOffsiteServerRestService)serviceProxy).StartSession(sessionDetails);
                }, null, ServiceTimeoutType.Medium);
            return response;
        }

        public BaseResponse EndSession(ControlConnectionDetails connectionDetails, string sessionId)
        {
            // As in StartSession, stays null unless the callback completes the service call and
            // assigns it.
            BaseResponse response = null;
            offsiteServerProxy.OpenConnection(connectionDetails,
                delegate (IOffsiteServerService serviceProxy)
                {
                    // The same cast applies; the session is identified only by the id string
                    // passed in.
                    response = ((IOffsiteServerRestService)serviceProxy).EndSession(sessionId);
                }, null, ServiceTimeoutType.Medium);
            return response;
        }
    }
}
