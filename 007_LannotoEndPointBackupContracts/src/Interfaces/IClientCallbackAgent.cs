/*
 * Callback contract that ICoreServiceAgent names in its ServiceContract attribute; the service
 * invokes these to push job progress, start-from-scratch events, EPM connection state and
 * notifications. None of them sets IsOneWay, so every call is request-reply.
 */
using System.ServiceModel;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Manager;
using Lannoto.EndPointBackup.Contracts.Data.Api;

namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
    public interface IClientCallbackAgent
    {
        [OperationContract]
        void OnProgressCallback(JobProgress progressObj);

        [OperationContract]
        void OnStartFromScratchCallback(SfsEventArgs sfsEventArgs);

        [OperationContract]
        void OnEpmConnectionStateCallback(EpmConnectionState epmConnectionState);

        [OperationContract]
        void OnNotifcationCallback(NotificationDetailsBrief notificationDetailsBrief);
    }
}
