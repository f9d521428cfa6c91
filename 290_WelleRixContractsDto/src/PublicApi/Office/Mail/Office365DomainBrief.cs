/*
 * Describes an Office 365 domain: its entity and tenant, migration state, activity and active
 * flags, provisioning and archive options, grant version and health. The only logic is
 * SummaryHealthStatus, which folds the per-workload counters of HealthStatus into one
 * OfficeOperationHealthStatus on every read. All other members are plain serialized properties.
 */
using System;
using WelleRix.Contracts.Dto.Instructions;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.Widgets;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class Office365DomainBrief : BaseBrief
    {
        [DataMember]
        public string EntityId { get; set; }



        [DataMember]
        public string TenantId { get; set; }



        /// <summary>
        /// Nullable, so null means no migration time is recorded. TenantBeingMigrated is a separate
        /// flag and is not derived from this value.
        /// </summary>
        [DataMember]
        public DateTime? TenantMigrated { get; set; }



        [DataMember]
        public bool TenantBeingMigrated { get; set; }



        [DataMember]
        public string DomainName { get; set; }



        [DataMember]
        public bool Activity { get; set; }



        [DataMember]
        public WelleRix.Contracts.Dto.PublicApi.Entity.EntityBrief EntityBrief { get; set; }



        [DataMember]
        public OfficeTenantHealthStatus HealthStatus { get; set; }



        /// <summary>
        /// Sums each counter over the four workloads Backup, OneDriveAccountBackup,
        /// SharePointSiteBackup and TeamsBackup, counting a null workload as 0. It passes six
        /// totals by position: success, failed, never backed up, excluded from subscription,
        /// suspended, with warnings. If HealthStatus is null, every total is 0. Example: Success
        /// values 5, null, 2 and 1 give a success total of 8. Nothing is cached, so the next read
        /// reflects changes to HealthStatus. The argument order must match the constructor's
        /// parameter order.
        /// </summary>
        [DataMember]
        public OfficeOperationHealthStatus SummaryHealthStatus =>
            HealthStatus != null ?
                new OfficeOperationHealthStatus(
                    (HealthStatus.Backup?.Success ?? 0) + (HealthStatus.OneDriveAccountBackup?.Success ?? 0) +
                    (HealthStatus.SharePointSiteBackup?.Success ?? 0) + (HealthStatus.TeamsBackup?.Success ?? 0) //Success
                    ,
                    (HealthStatus.Backup?.Failed ?? 0) + (HealthStatus.OneDriveAccountBackup?.Failed ?? 0) +
                    (HealthStatus.SharePointSiteBackup?.Failed ?? 0) + (HealthStatus.TeamsBackup?.Failed ?? 0) //Failed
                    ,
                    (HealthStatus.Backup?.NeverBackedup ?? 0) +
                    (HealthStatus.OneDriveAccountBackup?.NeverBackedup ?? 0) +
                    (HealthStatus.SharePointSiteBackup?.NeverBackedup ?? 0) +
                    (HealthStatus.TeamsBackup?.NeverBackedup ?? 0), (HealthStatus.Backup?.ExcludedFromSubscription ?? 0) +
                    (HealthStatus.OneDriveAccountBackup?.ExcludedFromSubscription ?? 0) +
                    (HealthStatus.SharePointSiteBackup?.ExcludedFromSubscription ?? 0) + (HealthStatus.TeamsBackup?.ExcludedFromSubscription ?? 0) //ExcludedFromSubscription
                    , (HealthStatus.Backup?.SuspendedBackups ?? 0) + (HealthStatus.OneDriveAccountBackup?.SuspendedBackups ?? 0) + (HealthStatus.SharePointSiteBackup?.SuspendedBackups ?? 0) + (HealthStatus.TeamsBackup?.SuspendedBackups ?? 0) //Suspended
                    , (HealthStatus.Backup?.WithWarnings ?? 0) +
                    (HealthStatus.OneDriveAccountBackup?.WithWarnings ?? 0) + (HealthStatus.SharePointSiteBackup?.WithWarnings ?? 0) + (HealthStatus.TeamsBackup?.WithWarnings ?? 0))
                : new OfficeOperationHealthStatus(0, 0, 0, 0, 0, 0);



        [DataMember]
        public bool Active { get; set; }


        [DataMember]
        public bool AutoProvisionUsers { get; set; }



        [DataMember]
        public bool AutoProvisionGroups { get; set; }



        [DataMember]
        public bool InPlaceArchiveMailbox { get; set; }



        [DataMember]
        public int GrantedVersion { get; set; }



        [DataMember]
        public bool RegrantRequired { get; set; }



        /// <summary>
        /// Nullable, so an unknown count serializes as null rather than 0.
        /// </summary>
        [DataMember]
        public int? ProcessedResources { get; set; }
    }
}
