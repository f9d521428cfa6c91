using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data.AosMspClient;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using Lannoto.Contracts.OffsiteServer.Interfaces;

namespace Lannoto.Services.OffsiteServer.Library.Managers
{
    /// <summary>
    /// The offsite server's link to the central management console (CMC), as the service, its UI
    /// service and the metrics read it. The console's portal is not part of this build and is not
    /// reachable from it: the server is never linked, its status is Disconnected (NotRegistered),
    /// and asking the portal for MSP details, registering or reconnecting fails as an unreachable
    /// portal does, with the UI service turning the exception into a failed reply.
    /// </summary>
    public class AosCmcManager : IAosCmcManager
    {
        private readonly ILogProvider logProvider;

        public AosCmcManager(ILogProvider logProvider)
        {
            this.logProvider = logProvider;
        }

        public AosMspDetails GetMspDetails(string portalKey, string portalUsername, string portalPassword)
        {
            throw PortalUnreachable();
        }

        public void Register(string portalKey, string portalUsername, string portalPassword, string serverAddress, List<CmcAccountManagementPair> cmcAccountManagementPairs)
        {
            throw PortalUnreachable();
        }

        public void UnRegister()
        {
            // Not linked: there is nothing to unregister.
        }

        public void Reconnect()
        {
            throw PortalUnreachable();
        }

        public MspStatus GetCmcStatus()
        {
            return new MspStatus
            {
                ConnectionStatus = MspConnectionStatus.Disconnected,
                DisconnectedReason = MspDisconnectedReason.NotRegistered
            };
        }

        public bool IsLinkedToCmc()
        {
            return false;
        }

        private Exception PortalUnreachable()
        {
            var exception = new InvalidOperationException("The central management console's portal is not reachable from this server.");
            logProvider?.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), exception.Message);
            return exception;
        }
    }
}
