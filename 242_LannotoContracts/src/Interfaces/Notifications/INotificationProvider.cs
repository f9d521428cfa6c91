/*
 * Declares sending SMA, expiring subscription license and per-job notifications. It also declares
 * queuing restore or operation results, enabling notifications, and exposing EmailSentEvent.
 * Expiring-license mails take their recipients as one smtpAddresses string.
 */
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Notifications
{
    public interface INotificationProvider
    {
        event EventHandlers.EmailSentEventHandler EmailSentEvent;
        void SendSmaNotification(List<SmaStatusDetails> licenses, Dictionary<string, List<IHost>> hosts);
        void SendExpiringSubscriptionLicensesNotification(string smtpAddresses, List<LicenseWithExpiryIssues> expiringLicenses);
        void SendNotificationForJob(Job job, ILogProvider logProvider);
        /// <summary>
        /// Both QueueNotification overloads take a list, so one call can queue several results.
        /// </summary>
        bool QueueNotification(List<RestoreNotification> results);
        bool QueueNotification(List<OperationNotification> results);
        bool EnableNotifications();
    }
}
