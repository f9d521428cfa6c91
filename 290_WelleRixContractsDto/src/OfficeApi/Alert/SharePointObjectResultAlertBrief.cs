/*
 * Adds the affected SharePoint objects and the oldest successful backup time to the base
 * SharePoint alert brief; the time is nullable, so it can be absent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Office.Operation;

namespace WelleRix.Contracts.Dto.OfficeApi.Alert
{
    [DataContract]
    public class SharePointObjectResultAlertBrief : ResultAlertBaseBrief
    {
        [DataMember] public List<SharePointObject> SharePointObjects { get; set; }
        [DataMember] public DateTime? OldestSuccessfulBackupTimestamp { get; set; }
    }
}
