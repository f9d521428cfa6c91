/*
 * Receives duplex callbacks from the core service and forwards each one to the signaler, which
 * broadcasts it to web clients. With no signaler, every callback does nothing. A single progress
 * update is wrapped in a one-item list because the signaler takes batches.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Manager;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Plugins.Agent.WebServer
{
    public class CallbackClient : IClientCallbackAgent
    {
        private readonly ISignalerAgent _signaler;

        /// <summary>
        /// This instance is handed to the WCF InstanceContext, so its methods run when the service
        /// calls back.
        /// </summary>
        public CallbackClient(ISignalerAgent signaler)
        {
            this._signaler = signaler;
        }

        public void OnProgressCallback(JobProgress progressObj)
        {
            var JobProgresss = new List<JobProgress>() { progressObj };

            _signaler?.OnActivity(JobProgresss);
        }

        public void OnStartFromScratchCallback(SfsEventArgs sfsEventArgs)
        {
            _signaler?.OnStartFromScratch(sfsEventArgs);
        }

        public void OnEpmConnectionStateCallback(EpmConnectionState epmConnectionState)
        {
            _signaler?.OnEpmConnectionStateUpdate(epmConnectionState);
        }

        public void OnNotifcationCallback(NotificationDetailsBrief notificationDetailsBrief)
        {
            _signaler?.OnNotification(notificationDetailsBrief);
        }
    }
}
