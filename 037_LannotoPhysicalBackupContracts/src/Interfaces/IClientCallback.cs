using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using System.ServiceModel;



namespace Lannoto.PhysicalBackup.Contracts.Interfaces
{
    /// <summary>
    /// Callback contract the service uses to push events to a connected console; every member must
    /// carry OperationContract or WCF will not expose it on the duplex channel.
    /// </summary>
    public interface IClientCallback
    {
        //function to send a message from the callback
        [OperationContract]
        void OnProgressCallback(JobProgress progressObj);

        //function to send a message from the callback
        [OperationContract]
        void OnStartFromScratchCallback(SfsEventArgs sfsEventArgs);

        //function to callback that the cmc connection status has changed
        [OperationContract]
        void OnCmcConnectionStateCallback(CmcConnectionState cmcConnectionState);

        //function to send a message from the callback about license changes
        [OperationContract]
        void OnLicenseChangeStateCallback(LicenseInformation licenseInformation);

        //function to send a message from the callback
        [OperationContract]
        void OnNotifcationCallback(NotificationDetailsBrief notificationDetailsBrief);
    }
}
