/*
 * Success alert for SharePoint objects restored to a file: the restored objects, the file
 * destination and the link expiry as text. Unlike the mailbox and Teams variants, it derives
 * directly from AlertPayloadBase.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Office.Operation;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [Serializable]
    [DataContract]
    public class AlertSharePointObjectRestoreResultToZipSuccess : AlertPayloadBase
    {
        [DataMember] public List<SharePointObject> SharePointObjects { get; set; }

        [DataMember]
        public ToSharePointObjectFileRestoreDestination RestoreDestinationPayload { get; set; }

        [DataMember] public string DownloadLinkExpiryDateFormated { get; set; }
    }
}
