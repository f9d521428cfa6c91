/*
 * Stores one notification configuration keyed by ID through IIdentifiable. It records which backup
 * and restore outcomes trigger a notice, whether notices are batched into a daily digest at a set
 * hour and minute, when status emails are sent, and the servers to send through.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class NotificationSetting : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public NotificationType NotificationType { get; set; }

        [DataMember]
        public bool NotifySuccess { get; set; }

        [DataMember]
        public bool NotifyWarnings { get; set; }

        [DataMember]
        public bool NotifyFailure { get; set; }

        [DataMember]
        public bool NotifyRestoreSuccess { get; set; }

        [DataMember]
        public bool NotifyRestoreFailure { get; set; }

        [DataMember]
        public bool NotifyErrorMessage { get; set; }
        
        [DataMember]
        public bool SendAsDailyDigest { get; set; }
        
        /// <summary>
        /// Paired with SendAsDailyDigestMinute to form the digest time, so 18 and 30 give 18:30.
        /// Nothing here checks that either value is in range.
        /// </summary>
        [DataMember]
        public int SendAsDailyDigestHour { get; set; }
        
        [DataMember]
        public int SendAsDailyDigestMinute { get; set; }

        [DataMember]
        public bool AllowFromMsp { get; set; }

        [DataMember]
        public bool SendStatusEmail { get; set; }

        /// <summary>
        /// Last hour of the day for status emails to be sent.
        /// </summary>
        [DataMember]
        public Nullable<int> StatusEmailTriggerHour { get; set; }

        /// <summary>
        /// Last minute of the last hour of the day for status emails to be sent.
        /// </summary>
        [DataMember]
        public Nullable<int> StatusEmailTriggerMinute { get; set; }

        [DataMember]
        public IEnumerable<NotificationServer> NotificationServers { get; set; }

        public NotificationSetting()
        {
            // Starts with an empty list, so code that iterates NotificationServers on a newly
            // built instance does not meet null.
            NotificationServers = new List<NotificationServer>();
        }
    }
}
