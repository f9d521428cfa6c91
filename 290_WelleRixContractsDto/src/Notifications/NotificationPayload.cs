/*
 * Envelope for a single notification: sender and recipient identities, addressing, culture and
 * report types. The content is carried as one string in Payload, so its structure must be agreed
 * between whoever writes it and whoever reads it.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Notifications
{
    [Serializable]
    [DataContract]
    public class NotificationPayload
    {
        /// <summary>
        /// If empty not used by the notification
        /// </summary>
        [DataMember]
        public string SenderEntityId { get; set; }

        [DataMember]
        public string Subject { get; set; }
        /// <summary>
        /// Only used for EntityManagement Reports
        /// </summary>
        [DataMember]
        public string RecipientEntityId { get; set; }
        [DataMember]
        public string SenderExternalId { get; set; }
        [DataMember]
        public string RecipientExternalId { get; set; }
        [DataMember]
        public bool UseCoBranding { get; set; }
        [DataMember]
        public string SenderEmail { get; set; }
        [DataMember]
        public string RecipientEmail { get; set; }
        [DataMember]
        public CultureInfo Culture { get; set; }
        /// <summary>
        /// A list of enum values, so one notification can name several report types; it is null
        /// unless set.
        /// </summary>
        [DataMember]
        public List<ReportType> ReportType { get; set; }
        [DataMember]
        public string Payload { get; set; }
    }
}
