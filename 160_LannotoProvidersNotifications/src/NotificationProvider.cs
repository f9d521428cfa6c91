using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using NotificationType = Lannoto.Contracts.Data.Config.NotificationType;

namespace Lannoto.Providers.Notifications
{
    /// <summary>
    /// Sends the e-mail notifications that the configuration's e-mail notification setting asks
    /// for: one message per finished job (or queued results), licence notices, rendered with
    /// HTMLTemplateProvider and sent through EmailProvider. The settings are read from the
    /// configuration by EnableNotifications, on first use and whenever they are reloaded.
    /// </summary>
    public class NotificationProvider : INotificationProvider
    {
        private readonly ILicensing licensing;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IErrorRepositoryProvider errorRepositoryProvider;
        private readonly IProductBrandManager productBrandManager;
        private readonly IConfig config;
        private readonly ILogProvider logger;
        private readonly IVirtualMachineSummaryProvider virtualMachineSummaryProvider;
        private readonly IReplicationSummary replicationSummary;
        private readonly string productVersion;
        private readonly EmailProvider emailProvider;
        private readonly object sync = new object();
        private readonly List<OperationNotification> operationQueue = new List<OperationNotification>();
        private readonly List<RestoreNotification> restoreQueue = new List<RestoreNotification>();
        private NotificationProviderSettings settings;

        public event EventHandlers.EmailSentEventHandler EmailSentEvent;

        public NotificationProvider(ILicensing licensing, IProfileFolderProvider profileFolderProvider, IErrorRepositoryProvider errorRepositoryProvider, IProductBrandManager productBrandManager, IConfig config, ILogProvider logger, IVirtualMachineSummaryProvider virtualMachineSummaryProvider, IReplicationSummary replicationSummary, string productVersion)
        {
            this.licensing = licensing;
            this.profileFolderProvider = profileFolderProvider;
            this.errorRepositoryProvider = errorRepositoryProvider;
            this.productBrandManager = productBrandManager;
            this.config = config;
            this.logger = logger ?? new BlankLogProvider();
            this.virtualMachineSummaryProvider = virtualMachineSummaryProvider;
            this.replicationSummary = replicationSummary;
            this.productVersion = productVersion;
            emailProvider = new EmailProvider(this.logger);
            emailProvider.EmailSentEvent += (sender, e) => EmailSentEvent?.Invoke(sender, e);
        }

        /// <summary>
        /// (Re)loads the e-mail notification setting and its SMTP server from the configuration;
        /// true when e-mail notifications can be sent.
        /// </summary>
        public bool EnableNotifications()
        {
            NotificationSetting setting;
            using (var configUow = config.GetConfigUow(true))
            {
                setting = configUow.NotificationSettings.Get().FirstOrDefault(s => s.NotificationType == NotificationType.Email);
            }

            EmailNotificationServer server = setting?.NotificationServers?.OfType<EmailNotificationServer>().FirstOrDefault();
            if (server == null)
            {
                settings = null;
                Log(MethodBase.GetCurrentMethod(), "No e-mail notification server is configured");
                return false;
            }

            settings = new NotificationProviderSettings
            {
                NotifySuccess = setting.NotifySuccess,
                NotifyFailure = setting.NotifyFailure,
                NotifyRestoreSuccess = setting.NotifyRestoreSuccess,
                NotifyRestoreFailure = setting.NotifyRestoreFailure,
                ListWarnings = setting.NotifyWarnings,
                SendAsDailyDigest = setting.SendAsDailyDigest,
                SmtpServer = server.SmtpServer,
                SmtpPort = server.SmtpPort,
                SmtpFrom = server.SmtpFrom,
                SmtpRecipients = server.SmtpRecipients,
                SmtpEnableSSL = server.SmtpEnableSsl,
                SmtpUserName = server.SmtpCredential?.Username
            };
            if (server.SmtpCredential != null)
            {
                settings.SmtpPasswordEncrypted = NotificationProviderSettings.EncryptPassword(server.SmtpCredential.Password);
            }

            return settings.IsSmtpConfigured;
        }

        /// <summary>
        /// Queues the job's result when the settings ask for notices of that outcome (success,
        /// or failure and abort) and sends what is queued.
        /// </summary>
        public void SendNotificationForJob(Job job, ILogProvider logProvider)
        {
            if (settings == null && !EnableNotifications())
            {
                return;
            }

            BaseResult result = job.OperationResult?.JobResult ?? BaseResult.Unknown;
            bool wanted = result == BaseResult.Success ? settings.NotifySuccess : result != BaseResult.InProgress && settings.NotifyFailure;
            if (!wanted)
            {
                return;
            }

            var notification = new OperationNotification
            {
                JobId = job.ID,
                HostName = job.HostName,
                ModuleName = job.VmName,
                SnapshotTime = job.OperationTime,
                SnapshotResult = result,
                HasWarnings = job.OperationResult?.HasWarnings ?? false,
                JobOperationType = job.JobType?.OperationType ?? JobOperationType.Unknown,
                SendToEmailNotification = true
            };
            QueueNotification(new List<OperationNotification> { notification });
        }

        public bool QueueNotification(List<RestoreNotification> results)
        {
            lock (sync)
            {
                restoreQueue.AddRange(results);
            }

            return SendQueued();
        }

        public bool QueueNotification(List<OperationNotification> results)
        {
            lock (sync)
            {
                operationQueue.AddRange(results);
            }

            return SendQueued();
        }

        public void SendSmaNotification(List<SmaStatusDetails> licenses, Dictionary<string, List<IHost>> hosts)
        {
            var body = new StringBuilder();
            foreach (SmaStatusDetails license in licenses)
            {
                string hostNames = hosts != null && hosts.TryGetValue(license.LicenseId ?? "", out var licenseHosts) ? string.Join(", ", licenseHosts.Select(h => h.HostName)) : license.HostId;
                body.AppendLine($"{license.LicenseId} ({hostNames}): {(license.Active ? "active" : "expired")}, {license.DaysLeft} days left. {license.RenewalUrl}");
            }

            Send(productBrandManager.ProductName + " maintenance", body.ToString(), false, settings?.SmtpRecipients);
        }

        public void SendExpiringSubscriptionLicensesNotification(string smtpAddresses, List<LicenseWithExpiryIssues> expiringLicenses)
        {
            var body = new StringBuilder();
            foreach (LicenseWithExpiryIssues license in expiringLicenses)
            {
                body.AppendLine($"{license.LicenseDetails?.LicenseKey}: {license.DaysToExpiry} days to expiry. {license.RenewalUrl}");
            }

            Send(productBrandManager.ProductName + " subscription", body.ToString(), false, smtpAddresses);
        }

        /// <summary>
        /// Sends the queued results in one message, unless they wait for the daily digest.
        /// </summary>
        private bool SendQueued()
        {
            if (settings == null && !EnableNotifications())
            {
                return false;
            }

            if (settings.SendAsDailyDigest)
            {
                return true;
            }

            List<OperationNotification> operations;
            List<RestoreNotification> restores;
            lock (sync)
            {
                operations = operationQueue.ToList();
                restores = restoreQueue.ToList();
                operationQueue.Clear();
                restoreQueue.Clear();
            }

            if (!operations.Any() && !restores.Any())
            {
                return true;
            }

            string body = HTMLTemplateProvider.BuildTemplate(logger, errorRepositoryProvider, null, operations, restores, productBrandManager.ProductName, out _, profileFolderProvider.NotificationDataFullPath, false, null, null, Environment.MachineName);
            return Send(productBrandManager.ProductName + " " + productVersion, body, true, settings.SmtpRecipients);
        }

        private bool Send(string subject, string body, bool isHtml, string recipients)
        {
            if (settings == null && !EnableNotifications())
            {
                return false;
            }

            NotificationProviderSettings smtpSettings = settings.DeepClone();
            if (!string.IsNullOrEmpty(recipients))
            {
                smtpSettings.SmtpRecipients = recipients;
            }

            bool sent = emailProvider.SendEmail(smtpSettings, subject, body, isHtml, 0, null, out string message);
            if (!sent)
            {
                Log(MethodBase.GetCurrentMethod(), "E-mail not sent: " + message);
            }

            return sent;
        }

        private void Log(MethodBase method, string message)
        {
            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), method.Name), message);
        }
    }
}
