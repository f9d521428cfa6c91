/*
 * Health for one tenant domain under a structure node: its type, domain identifier and name, plus
 * an OfficeOperationHealthStatus for each backup kind, each carrying its own counts and
 * percentages.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;

namespace WelleRix.Contracts.Dto.PublicApi.Widgets
{
    [Serializable]
    [DataContract]
    public class OfficeTenantHealthStatus
    {
        [DataMember]
        public StructureNodeType Type { get; set; }

        [DataMember]
        public string DomainId { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Left null unless assigned, since the class sets no defaults.
        /// </summary>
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
