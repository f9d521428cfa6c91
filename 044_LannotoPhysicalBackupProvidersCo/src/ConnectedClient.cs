using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using System;
using System.ServiceModel;

namespace Lannoto.PhysicalBackup.Providers.CoreService
{
    /// <summary>
    /// Contains all information about a connected client
    /// </summary>
    public class ConnectedClient
    {
        /// <summary>
        /// Callback channel for the client
        /// </summary>
        private IClientCallback callbackChannel = null;

        /// <summary>
        /// Session id of the client
        /// </summary>
        public string SessionId { get; private set; }

        /// <summary>
        /// The time when the client connected.
        /// </summary>
        public DateTime ConnectedTime { get; private set; }

        /// <summary>
        /// Constructor for the ConnectedClient
        /// </summary>
        public ConnectedClient()
        {
            // Recorded in UTC so connection times compare correctly whatever the machine's local
            // time zone.
            ConnectedTime = DateTime.UtcNow;
            // Outside a WCF operation there is no context, and SessionId stays null.
            if (OperationContext.Current != null)
            {
                SessionId = OperationContext.Current.SessionId;
            }
        }

        /// <summary>
        /// Enables the callback service
        /// </summary>
        public void EnableCallback()
        {
            // Must be called from within a client's duplex operation; called elsewhere, the client
            // keeps no channel and every callback below does nothing.
            if (OperationContext.Current != null)
            {
                callbackChannel = OperationContext.Current.GetCallbackChannel<IClientCallback>();
            }
        }

        /// <summary>
        /// Pass a jobprogress update to the client
        /// </summary>
        /// <param name="jobProgress">Jobprogress</param>
        public void ProgressCallback(JobProgress jobProgress)
        {
            // Until EnableCallback has obtained a channel, the update is silently skipped rather
            // than throwing.
            callbackChannel?.OnProgressCallback(jobProgress);
        }

        /// <summary>
        /// Pass a sfs update to the client
        /// </summary>
        /// <param name="sfsEventArgs">SFS event args</param>
        public void StartFromScratchCallback(SfsEventArgs sfsEventArgs)
        {
            callbackChannel?.OnStartFromScratchCallback(sfsEventArgs);
        }

        /// <summary>
        /// Pass a cmc connection state update to the client
        /// </summary>
        /// <param name="cmcConnectionState">CMC connection state</param>
        public void CmcConnectionStateCallback(CmcConnectionState cmcConnectionState)
        {
            callbackChannel?.OnCmcConnectionStateCallback(cmcConnectionState);
        }

        /// <summary>
        /// Pass license changed update to the client
        /// </summary>
        /// <param name="licenseInformation">New license information</param>
        public void LicenseChangeCallback(LicenseInformation licenseInformation)
        {
            callbackChannel?.OnLicenseChangeStateCallback(licenseInformation);
        }

        /// <summary>
        /// Pass notification update to the client
        /// </summary>
        /// <param name="notificationDetailsBrief">Notification</param>
        public void NotificationCallback(NotificationDetailsBrief notificationDetailsBrief)
        {
            callbackChannel?.OnNotifcationCallback(notificationDetailsBrief);
        }
    }
}
