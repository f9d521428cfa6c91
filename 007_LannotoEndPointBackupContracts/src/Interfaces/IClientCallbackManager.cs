/*
 * Client callbacks that push job progress per endpoint id, start-from-scratch events, CMC
 * connection state, license changes, notifications and endpoint counts.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using System.ServiceModel;

namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
    public interface IClientCallbackManager
    {
        /// <summary>
        /// IsOneWay means the sender does not wait for a reply, unlike the agent's
        /// OnProgressCallback; a one-way operation must return void.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnProgressCallback(string endpointId, JobProgress progressObj);

        [OperationContract]
        void OnStartFromScratchCallback(SfsEventArgs sfsEventArgs);

        [OperationContract]
        void OnCmcConnectionStateCallback(CmcConnectionState cmcConnectionState);

        [OperationContract]
        void OnLicenseChangeStateCallback(LicenseInformation licenseInformation);

        [OperationContract]
        void OnNotifcationCallback(NotificationDetailsBrief notificationDetailsBrief);

        [OperationContract]
        void OnEndpointCountsCallback(EndpointCounts endpointCounts);
    }
}
