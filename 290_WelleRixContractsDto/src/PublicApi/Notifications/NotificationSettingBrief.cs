/*
 * Describes one entity's notification setting: send time, report types, EU reporting mode,
 * recipients, subject, branding and active state.
 */
using System;
using System.Collections.Generic;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Notifications
{
    public class NotificationSettingBrief
    {
        public string Id { get; set; }

        public string EntityId { get; set; }

        /// <summary>
        /// The name says UTC, but the DateTime type does not enforce its Kind, so callers must
        /// supply UTC values.
        /// </summary>
        public DateTime TimeToSendUtc { get; set; }

        /// <summary>
        /// Report types are stored as plain integers, not as an enum.
        /// </summary>
        public List<int> ReportTypes { get; set; }

        public EuReportingType EuReportingType { get; set; }

        public bool CcEu { get; set; }

        public List<CustomerNotificationBrief> CustomerNotifications { get; set; }

        public string CustomSubject { get; set; }

        public bool NotifyImmediately { get; set; }

        public bool UseOrganisationBranding { get; set; }

        public bool Active { get; set; }

        public DateTime CreateTimestamp { get; set; }

        public DateTime UpdateTimestamp { get; set; }
    }
}
