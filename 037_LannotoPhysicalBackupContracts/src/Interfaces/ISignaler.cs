/*
 * Publishes service events to listeners: job activity as a list of JobProgress, plus session,
 * license, start-from-scratch, CMC connection and notification updates. Unlike IClientCallback, it
 * takes progress as a list and adds session updates.
 */
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Interfaces
{
    public interface ISignaler
    {
        void OnActivity(List<JobProgress> jobs);
        void OnSessionUpdate(UserSessionBrief userSession);
        void OnLicenseUpdate(LicenseInformation license);
        void OnStartFromScratch(SfsEventArgs sfsEventArgs);
        void OnCmcConnectionStateUpdate(CmcConnectionState cmcConnectionState);
        void OnNotification(NotificationDetailsBrief notificationDetails);
    }
}
