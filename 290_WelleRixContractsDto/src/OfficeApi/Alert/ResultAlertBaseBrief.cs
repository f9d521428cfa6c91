/*
 * Holds the fields shared by SharePoint object operation alerts: state, start and end times,
 * result, operation type, error codes, download link and its expiry, restore destination and a
 * warnings flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Office.Alert;
using WelleRix.Contracts.Dto.Office.Operation;

namespace WelleRix.Contracts.Dto.OfficeApi.Alert
{
    /// <summary>
    /// These KnownType entries let DataContractSerializer carry the three listed subclasses through
    /// a member typed as ResultAlertBaseBrief; a new subclass needs its own entry here to travel
    /// that way.
    /// </summary>
    [DataContract]
    [KnownType(typeof(SharePointObjectRestoreResultAlertBrief))]
    [KnownType(typeof(SharePointObjectResultAlertBrief))]
    [KnownType(typeof(SharePointObjectRestoreResultToZipAlertBrief))]
    public class ResultAlertBaseBrief
    {

        [DataMember]
        public AlertState AlertState { get; set; }

        [DataMember]
        public DateTime? OperationStartTime { get; set; }

        [DataMember]
        public DateTime? OperationEndTime { get; set; }

        [DataMember]
        public OperationResult OperationResult { get; set; }

        [DataMember]
        public SharePointObjectOperationType OperationType { get; set; }

        [DataMember]
        public List<string> OperationErrorCodes { get; set; }

        [DataMember]
        public string DownloadLink { get; set; }

        [DataMember]
        public DateTimeOffset? DownloadLinkExpirydate { get; set; }

        [DataMember]
        public SharePointObjectRestoreDestination RestoreDestination { get; set; }

        [DataMember]
        public bool HasWarnings { get; set; }
    }
}
