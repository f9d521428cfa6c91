/*
 * One per-item warning entry for team restore alerts. It holds a display name, attachment
 * warnings, date-range warnings and a count of message warnings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Office.Operation;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [Serializable]
    [DataContract]
    public class AlertTeamworkRestoreItemWarning
    {
        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public List<string> AttachmentWarnings { get; set; }

        [DataMember]
        public List<AlertDateRangeWarning> DateRangeWarnings { get; set; }

        /// <summary>
        /// Message warnings are sent only as a count and are not listed one by one.
        /// </summary>
        [DataMember]
        public int MessageWarningCount { get; set; }
    }
}
