/*
 * Models the daily summary version of the operation history report. Payload carries report labels
 * and a list of customers, each customer holds site manager rows, and each of those holds host
 * rows with one BackupHealthStatus per kind of check. Customer rows repeat the same six status
 * fields and the agent flags at their own level. No code here computes these from the rows
 * beneath, so whoever fills the payload sets both levels. The constructors give each status field
 * a fresh object, so a newly built row never has a null status.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PublicApi.Widgets;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Notifications.OperationHistoryDailySummaryReport
{
    [Serializable]
    [DataContract]
    public class HostRow
    {
        [DataMember]
        public string HostId { get; set; }
        
        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public BackupHealthStatus BackupHealthStatus { get; set; }

        [DataMember]
        public BackupHealthStatus PhysicalServerBackupHealthStatus { get; set; }

        [DataMember]
        public BackupHealthStatus PhysicalServerOffsiteCopyHealthStatus { get; set; }

        [DataMember]
        public BackupHealthStatus OffsiteCopyHealthStatus { get; set; }

        [DataMember]
        public BackupHealthStatus VerificationHealthStatus { get; set; }

        [DataMember]
        public BackupHealthStatus ReplicationHealthStatus { get; set; }

        [DataMember]
        public bool HasMutedVms { get; set; }

        /// <summary>
        /// Six separate instances are created, so changing one field's status object never alters
        /// another field or another row. When this object is restored by DataContractSerializer the
        /// constructor is not run, so any status missing from the data stays null.
        /// </summary>
        public HostRow()
        {
            BackupHealthStatus = new BackupHealthStatus();
            PhysicalServerBackupHealthStatus = new BackupHealthStatus();
            PhysicalServerOffsiteCopyHealthStatus = new BackupHealthStatus();
            OffsiteCopyHealthStatus = new BackupHealthStatus();
            VerificationHealthStatus = new BackupHealthStatus();
            ReplicationHealthStatus = new BackupHealthStatus();
        }
    }
    
    [Serializable]
    [DataContract]
    public class SiteManagerRow
    {
        [DataMember]
        public string AgentId { get; set; }

        /// <summary>
        /// AgentType is a raw int; no enum constrains its values.
        /// </summary>
        [DataMember]
        public int AgentType { get; set; }
        
        [DataMember]
        public string FriendlyName { get; set; }

        [DataMember]
        public bool AgentCurrentlyDisconnected { get; set; }

        [DataMember]
        public bool AgentHasSyncErrors { get; set; }

        /// <summary>
        /// No constructor sets HostRows, so it is null on a new SiteManagerRow until assigned.
        /// </summary>
        [DataMember]
        public List<HostRow> HostRows { get; set; }
    }

    [Serializable]
    [DataContract]
    public class CustomerRow
    {
        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public string DisplayName { get; set; }
        
        [DataMember]
        public List<SiteManagerRow> SiteManagerRows { get; set; }

        [DataMember]
        public BackupHealthStatus BackupHealthStatus { get; set; }

        [DataMember]
        public BackupHealthStatus PhysicalServerBackupHealthStatus { get; set; }

        [DataMember]
        public BackupHealthStatus PhysicalServerOffsiteCopyHealthStatus { get; set; }

        [DataMember]
        public BackupHealthStatus OffsiteCopyHealthStatus { get; set; }

        [DataMember]
        public BackupHealthStatus VerificationHealthStatus { get; set; }

        [DataMember]
        public BackupHealthStatus ReplicationHealthStatus { get; set; }

        [DataMember]
        public bool AgentsCurrentlyDisconnected { get; set; }

        [DataMember]
        public bool AgentsHaveSyncErrors { get; set; }

        [DataMember]
        public string DetailedReportLink { get; set; }

        [DataMember]
        public bool HasMutedVms { get; set; }

        [DataMember]
        public bool IsManaged { get; set; }

        /// <summary>
        /// Unlike SiteManagerRow, this constructor starts SiteManagerRows as an empty list, so
        /// callers can add to it at once. Deserialization skips the constructor, so the list and
        /// the statuses may still be null on a received object.
        /// </summary>
        public CustomerRow()
        {
            SiteManagerRows = new List<SiteManagerRow>();
            BackupHealthStatus = new BackupHealthStatus();
            PhysicalServerBackupHealthStatus = new BackupHealthStatus();
            PhysicalServerOffsiteCopyHealthStatus = new BackupHealthStatus();
            OffsiteCopyHealthStatus = new BackupHealthStatus();
            VerificationHealthStatus = new BackupHealthStatus();
            ReplicationHealthStatus = new BackupHealthStatus();
        }
    }

    [Serializable]
    [DataContract]
    public class Payload
    {
        [DataMember]
        public string ImagesUrl { get; set; }

        [DataMember]
        public string ReportStartTimeLabel { get; set; }
        
        [DataMember]
        public string ReportEndTimeLabel { get; set; }
        
        [DataMember]
        public string TimezoneLabel { get; set; }

        /// <summary>
        /// URL to operations history report page
        /// </summary>
        [DataMember]
        public string DetailedReportLink { get; set; }

        /// <summary>
        /// No constructor sets this list, so it is null on a new Payload.
        /// </summary>
        [DataMember]
        public List<CustomerRow> CustomerRows { get; set; }
    }
}
