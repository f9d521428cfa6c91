/*
 * Carries the query for a paged structure listing: parent ids, the top-level node type, and an
 * Offset and Limit window. It then adds many optional filters on platform, backup, offsite copy
 * and replication health, starring, saved searches, templates, agent types and endpoint settings.
 * Most filters are nullable bools, so each one can be left unset, set to true or set to false. The
 * few plain bools read false when omitted.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PublicApi.SavedSearches;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class StructureFilters
    {
        [DataMember]
        public bool IsOffsite { get; set; }

        /// <summary>
        /// Required fails on a null list, but an empty list passes validation.
        /// </summary>
        [DataMember]
        [Required]
        public List<string> ParentIds { get; set; }
        
        /// <summary>
        /// Required on a non-nullable int is always satisfied, so validation accepts an omitted
        /// value as 0. The same holds for Offset and Limit below.
        /// </summary>
        [DataMember]
        [Required]
        public int TopLevelNodeType { get; set; }
        
        [DataMember]
        [Required]
        public int Offset { get; set; }
        
        [DataMember]
        [Required]
        public int Limit { get; set; }

        [DataMember]
        public List<string> OffsiteServerIds { get; set; }

        [DataMember]
        public string AgentId { get; set; }

        [DataMember]
        public string EntityTypeCode { get; set; }

        [DataMember]
        public string SortField { get; set; }

        [DataMember]
        public bool? SortAscending { get; set; }

        [DataMember]
        public bool? HasPortalAccess { get; set; }

        [DataMember]
        public bool? HyperV { get; set; }

        [DataMember]
        public bool? VmWare { get; set; }

        [DataMember]
        public bool? Proxmox { get; set; }

        [DataMember]
        public bool? PhysicalServer { get; set; }        

        /// <summary>
        /// A plain int, so it reads 0 when omitted rather than null.
        /// </summary>
        [DataMember]
        public int LastContact { get; set; }

        [DataMember]
        public bool? StaleBackup { get; set; }

        [DataMember]
        public bool? FailedBackup { get; set; }

        [DataMember]
        public bool? NoBackupSchedule { get; set; }

        [DataMember]
        public bool? StaleOffsiteCopy { get; set; }

        [DataMember]
        public bool? FailedOffsiteCopy { get; set; }

        [DataMember]
        public bool? FailedReplication { get; set; }

        [DataMember]
        public bool? StaleReplication { get; set; }

        [DataMember]
        public bool? IncludeConfigured { get; set; }

        [DataMember]
        public bool? IncludeUnconfigured { get; set; }

        [DataMember]
        public bool? IncludeAgentCount { get; set; }

        [DataMember]
        public bool? IncludeHostAndVMsCount { get; set; }

        [DataMember]
        public bool? IncludeOffice365DomainCount { get; set; }

        [DataMember]
        public bool? IncludeEndpointCount { get; set; }

        /// <summary>
        /// Unlike the nullable Include flags above, this is a plain bool and reads false when
        /// omitted.
        /// </summary>
        [DataMember]
        public bool IncludeEndpointAgentAccessKeys { get; set; }

        [DataMember]
        public bool? AgentIssues { get; set; }

        [DataMember]
        public bool? CdpOnly { get; set; }

        [DataMember]
        public bool? TemplateIssues { get; set; }

        [DataMember]
        public bool? NoOffsiteCopySchedule { get; set; }

        [DataMember]
        public String SearchString { get; set; }

        [DataMember]
        public bool OnlyIssues { get; set; }

        [DataMember]
        public bool IncludeContacts { get; set; }

        [DataMember]
        public string SavedSearchId { get; set; }

        /// <summary>
        /// Starred filtering uses two independent nullable flags, StarredYes and StarredNo, rather
        /// than a single three-state value.
        /// </summary>
        [DataMember]
        public bool? StarredYes { get; set; }

        [DataMember]
        public bool? StarredNo { get; set; }

        /// <summary>
        /// Filter definitions can be carried inline here alongside SavedSearchId above. Both are
        /// optional.
        /// </summary>
        [DataMember]
        public List<SavedSearchFilterBrief> SavedSearchFilters { get; set; }

        /// <summary>
        /// An enum property, so when omitted it takes the enum's zero value.
        /// </summary>
        [DataMember]
        public SavedSearchTemplateType TemplateType { get; set; }

        [DataMember]
        public string AccountId { get; set; }

        [DataMember]
        public string TemplateId { get; set; }

        [DataMember]
        public bool ExcludeHealthStatistics { get; set; }
        
        [DataMember]
        public bool? GetHealthStatus { get; set; }

        /// <summary>
        /// Typed as AgentType enum values, whereas StructureParameters holds disabled agent types
        /// as ints.
        /// </summary>
        [DataMember]
        public List<AgentType> AgentTypes { get; set; }

        [DataMember]
        public string EndpointPolicyId { get; set; }

        [DataMember]
        public string EndpointBackupLocationId { get; set; }

        [DataMember]
        public bool? IncludeInternalUse { get; set; }

        [DataMember]
        public List<string> EntityIds { get; set; }
    }
}
