/*
 * Holds the alert briefs that describe the outcome of Microsoft 365 operations, one shape per kind
 * of data, plus ReportAutoDisabledBackups, a row holding a name, a description, a principal type
 * and a resource type. The Entra, Planner and Teamwork briefs repeat the same alert state, timing,
 * result, error code, warning and principal type fields side by side rather than sharing a base.
 * The two SharePoint briefs inherit their common fields from ResultAlertBaseBrief and add only
 * their own items and restore destination.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Office.Operation;
using WelleRix.Contracts.Dto.OfficeApi.Alert;

namespace WelleRix.Contracts.Dto.Office.Alert
{
    /// <summary>
    /// Carries [DataContract] but not [Serializable], so only data contract serializers treat it as
    /// serializable; the Planner and Teamwork briefs are the same.
    /// </summary>
    [DataContract]
    public class EntraResultAlertBrief
    {
        [DataMember]
        public BaseOfficeAppInfo OfficeAppInfo { get; set; }
        [DataMember]
        public AlertState AlertState { get; set; }
        [DataMember]
        public DateTime? OperationStartTime { get; set; }
        [DataMember]
        public DateTime? OperationEndTime { get; set; }
        [DataMember]
        public OperationResult OperationResult { get; set; }
        /// <summary>
        /// Error codes are plain strings, one per entry. The list is null unless set, and
        /// HasWarnings is kept separately from it.
        /// </summary>
        [DataMember]
        public List<string> OperationErrorCodes { get; set; }
        [DataMember]
        public bool HasWarnings { get; set; }
        [DataMember]
        public Enums.Office365ServicePrincipalType ServicePrincipalType { get; set; }
        [DataMember]
        public DateTime? OldestSuccessfulBackupTimestamp { get; set; }
    }

    [DataContract]
    public class PlannerResultAlertBrief
    {
        [DataMember]
        public List<PlannerGroup> PlannerGroups { get; set; }
        [DataMember]
        public AlertState AlertState { get; set; }
        [DataMember]
        public DateTime? OperationStartTime { get; set; }
        [DataMember]
        public DateTime? OperationEndTime { get; set; }
        [DataMember]
        public OperationResult OperationResult { get; set; }
        [DataMember]
        public PlannerOperationType OperationType { get; set; }
        [DataMember]
        public List<string> OperationErrorCodes { get; set; }
        [DataMember]
        public string DownloadLink { get; set; }
        /// <summary>
        /// Unlike the DateTime? timestamps, the expiry is a DateTimeOffset? and so keeps its UTC
        /// offset through serialization.
        /// </summary>
        [DataMember]
        public DateTimeOffset? DownloadLinkExpirydate { get; set; }
        [DataMember]
        public bool HasWarnings { get; set; }
        /// <summary>
        /// HasWarnings and Warnings are separate members, so a true flag does not guarantee a
        /// filled list, nor the reverse.
        /// </summary>
        [DataMember]
        public List<PlannerRestoreItemWarning> Warnings { get; set; }
        [DataMember]
        public Enums.Office365ServicePrincipalType ServicePrincipalType { get; set; }
        [DataMember]
        public DateTime? OldestSuccessfulBackupTimestamp { get; set; }
    }

    [Serializable]
    [DataContract]
    public class ReportAutoDisabledBackups
    {
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public Enums.Office365ServicePrincipalType PrincipalType { get; set; }
        /// <summary>
        /// Despite the plural name, this holds a single Office365ResourceType value.
        /// </summary>
        [DataMember]
        public Enums.Office365ResourceType ResourceTypes { get; set; }
    }

    [Serializable]
    [DataContract]
    public class SharePointObjectRestoreResultAlertBrief : ResultAlertBaseBrief
    {
        [DataMember]
        public List<SharePointObject> SharePointObjects { get; set; }

        /// <summary>
        /// The destination type differs from the ToSharePointObjectFileRestoreDestination in
        /// SharePointObjectRestoreResultToZipAlertBrief, so the two briefs cannot share this member
        /// through their base class.
        /// </summary>
        [DataMember]
        public ToSharePointObjectRestoreDestination RestoreDestinationPayload { get; set; }

    }

    [Serializable]
    [DataContract]
    public class SharePointObjectRestoreResultToZipAlertBrief : ResultAlertBaseBrief
    {
        [DataMember]
        public ToSharePointObjectFileRestoreDestination RestoreDestinationPayload { get; set; }

    }

    /// <summary>
    /// Mirrors PlannerResultAlertBrief member for member, with Teamwork items,
    /// TeamworkOperationType and TeamworkRestoreItemWarning in place of the Planner types.
    /// </summary>
    [DataContract]
    public class TeamworkResultAlertBrief
    {
        [DataMember]
        public List<Teamwork> Teamworks { get; set; }
        [DataMember]
        public AlertState AlertState { get; set; }
        [DataMember]
        public DateTime? OperationStartTime { get; set; }
        [DataMember]
        public DateTime? OperationEndTime { get; set; }
        [DataMember]
        public OperationResult OperationResult { get; set; }
        [DataMember]
        public TeamworkOperationType OperationType { get; set; }
        [DataMember]
        public List<string> OperationErrorCodes { get; set; }
        [DataMember]
        public string DownloadLink { get; set; }
        [DataMember]
        public DateTimeOffset? DownloadLinkExpirydate { get; set; }
        [DataMember]
        public bool HasWarnings { get; set; }
        [DataMember]
        public List<TeamworkRestoreItemWarning> Warnings { get; set; }
        [DataMember]
        public Enums.Office365ServicePrincipalType ServicePrincipalType { get; set; }
        [DataMember]
        public DateTime? OldestSuccessfulBackupTimestamp { get; set; }

    }

}
