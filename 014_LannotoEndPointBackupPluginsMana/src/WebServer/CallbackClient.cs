/*
 * Receives the core service's duplex callbacks and forwards each one to the signaler, which
 * broadcasts it to browser clients. WCF calls these methods on the InstanceContext that
 * CoreServiceClient creates.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Contracts.Data.Api;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer
{
    public class CallbackClient : IClientCallbackManager
    {
        /// <summary>
        /// May be null. Every forward uses ?. so callbacks are then dropped silently instead of
        /// throwing back into the WCF callback dispatch.
        /// </summary>
        private readonly ISignalerManager _signaler;

        public CallbackClient(ISignalerManager signaler)
        {
            _signaler = signaler;
        }

        /// <summary>
        /// Called by WCF when the service reports job progress for an endpoint.
        /// </summary>
        public void OnProgressCallback(string endpointId, JobProgress jobProgress)
        {
            _signaler?.OnActivity(endpointId, jobProgress);
        }

        public void OnStartFromScratchCallback(SfsEventArgs sfsEventArgs)
        {
            _signaler?.OnStartFromScratch(sfsEventArgs);
        }

        public void OnCmcConnectionStateCallback(CmcConnectionState cmcConnectionState)
        {
            _signaler?.OnCmcConnectionStateUpdate(cmcConnectionState);
        }

        public void OnLicenseChangeStateCallback(LicenseInformation licenseInformation)
        {
            _signaler?.OnLicenseUpdate(licenseInformation);
        }

        public void OnNotifcationCallback(NotificationDetailsBrief notificationDetailsBrief)
        {
            _signaler?.OnNotification(notificationDetailsBrief);
        }

        public void OnEndpointCountsCallback(EndpointCounts endpointCounts)
        {
            _signaler?.OnEndpointCounts(endpointCounts);
        }
    }
}
