/*
 * Lists the SMTP server of each configured email notification server for the VmBackup payload. The
 * servers are read in a unit of work, and the list is built after that unit of work is disposed.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Providers.Metrics.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Providers.Metrics.Providers
{
    internal class NotificationMetricsProvider
    {
        private readonly IConfig _config;

        public NotificationMetricsProvider(IConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public List<MetricNotificationDetail> GetNotificationDetails()
        {
            IEnumerable<NotificationServer> notificationServers;

            using (var uow = _config.GetConfigUow(true))
            {
                notificationServers = uow.NotificationSettings.GetNotificationServers(NotificationServerType.Email);
            }

            // OfType drops any returned server that is not an EmailNotificationServer, so the list
            // can be empty.
            return notificationServers
                .OfType<EmailNotificationServer>()
                .Select(ns => new MetricNotificationDetail
                {
                    ServerAddress = ns.SmtpServer
                })
                .ToList();
        }
    }
}
