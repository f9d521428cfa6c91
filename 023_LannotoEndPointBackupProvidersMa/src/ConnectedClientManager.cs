/*
 * Wraps one connected WCF client session. The constructor records the connection time and, when
 * called inside a service operation, the session id and instance context. EnableCallback then
 * fetches the client's callback channel. Each callback method forwards one event to that channel
 * through a null-conditional call, so events are silently dropped until a channel has been
 * obtained.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using System;
using System.ServiceModel;

namespace Lannoto.EndPointBackup.Providers.Manager.CoreService
{
    public class ConnectedClientManager
    {

        private InstanceContext instanceContext;
        private IClientCallbackManager callbackChannel;
        public string SessionId { get; private set; }
        public DateTime ConnectedTime { get; private set; }

        /// <summary>
        /// Outside a WCF operation, SessionId and instanceContext stay null, and Close then does
        /// nothing.
        /// </summary>
        public ConnectedClientManager()
        {
            ConnectedTime = DateTime.UtcNow;
            if (OperationContext.Current != null)
            {
                SessionId = OperationContext.Current.SessionId;
                instanceContext = OperationContext.Current.InstanceContext;
            }
        }

        /// <summary>
        /// Must run inside an operation of a duplex contract; called elsewhere, the callback
        /// channel stays null and every callback below stays a no-op.
        /// </summary>
        public void EnableCallback()
        {
            if (OperationContext.Current != null)
            {
                callbackChannel = OperationContext.Current.GetCallbackChannel<IClientCallbackManager>();
            }
        }

        public void Close()
        {
            // Abort tears down the session immediately instead of closing it gracefully.
            instanceContext?.Abort();
        }

        public void ProgressCallback(string endpointId, JobProgress jobProgress)
        {
            callbackChannel?.OnProgressCallback(endpointId, jobProgress);
        }

        public void StartFromScratchCallback(SfsEventArgs sfsEventArgs)
        {
            callbackChannel?.OnStartFromScratchCallback(sfsEventArgs);
        }

        public void CmcConnectionStateCallback(CmcConnectionState cmcConnectionState)
        {
            callbackChannel?.OnCmcConnectionStateCallback(cmcConnectionState);
        }

        public void LicenseChangeCallback(LicenseInformation licenseInformation)
        {
            callbackChannel?.OnLicenseChangeStateCallback(licenseInformation);
        }

        public void NotificationCallback(NotificationDetailsBrief notificationDetailsBrief)
        {
            callbackChannel?.OnNotifcationCallback(notificationDetailsBrief);
        }

        public void EndpointCountsCallback(EndpointCounts endpointCounts)
        {
            callbackChannel?.OnEndpointCountsCallback(endpointCounts);
        }

    }
}
