/*
 * Aggregates backup health for one structure node. It holds the node's identity and type,
 * per-tenant statuses, and a separate OfficeOperationHealthStatus for each of five backup kinds.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Widgets
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Infrastructure;

    [DataContract]
    [Serializable]
    public class OfficeHealthStatus
    {
        /// <summary>
        /// Starting with an empty tenant list lets callers add entries right after construction
        /// without a null check.
        /// </summary>
        public OfficeHealthStatus()
        {
            TenantHealthStatus = new List<OfficeTenantHealthStatus>();
        }

        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public StructureNodeType Type { get; set; }

        [DataMember]
        public List<OfficeTenantHealthStatus> TenantHealthStatus { get; set; }

        [DataMember]
        public OfficeOperationHealthStatus Backup { get; set; }

        [DataMember]
        public OfficeOperationHealthStatus SharePointSiteBackup { get; set; }

        [DataMember]
        public OfficeOperationHealthStatus OneDriveAccountBackup { get; set; }

        [DataMember]
        public OfficeOperationHealthStatus TeamsBackup { get; set; }

        [DataMember]
        public OfficeOperationHealthStatus PlannerGroupsBackup { get; set; }
    }
}
