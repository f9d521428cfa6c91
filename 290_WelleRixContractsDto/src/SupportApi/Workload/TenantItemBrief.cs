using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.SupportApi.Workload
{
    /// <summary>
    /// Cached summary of one protected item within a tenant. The constructor sets defaults that
    /// differ from the language defaults for the same types.
    /// </summary>
    [DataContract]
    public class TenantItemBrief
    {
        /// <summary>
        /// Deserialization through DataContractSerializer does not run this constructor. Values it
        /// sets only apply to instances created in code.
        /// </summary>
        public TenantItemBrief()
        {
           // An item starts out as having no backup source until something proves otherwise. A
           // plain default would have left this false.
           NoBackupSource=true;
           // Set explicitly to Unknown so a new item does not rely on whichever member the enum
           // puts at zero.
           Status=TenantItemStatus.Unknown;
           State=TenantItemState.Unknown;
        }

        /// <summary>
        /// The internal document id.
        /// </summary>
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// The foreign key to the Tenant document that this cached record applies to.
        /// </summary>
        [DataMember]
        public string TenantId { get; set; }

        /// <summary>
        /// The display name of the item (used to match them between the cached copy and the in-tenant version as well).
        /// </summary>
        [DataMember]
        public string DisplayName { get; set; }

        /// <summary>
        /// The primary Smtp address as available online at the time of the last caching for this item.
        /// </summary>
        [DataMember]
        public string SmtpAddress { get; set; }

        /// <summary>
        /// Whether the item is configured for backup (opted in and licensed unless the tenant has the opt-in flag granted).
        /// </summary>
        [DataMember]
        public bool BackupEnabled { get; set; }

        /// <summary>
        /// Whether the item is included in the tenant's subscription.
        /// </summary>
        [DataMember]
        public bool IncludedInSubscription { get; set; }

        [DataMember]
        public bool BackupsCleanedUp { get; set; }

        [DataMember]
        public bool BackupSuspended { get; set; }

        [DataMember]
        public bool BackupSuspendedFromBackend { get; set; }

        [DataMember]
        public bool UserNoLongerActive { get; set; }

        [DataMember]
        public string LastBackupError { get; set; }

        [DataMember]
        public bool HasWarningItemsToRetry { get; set; }

        /// <summary>
        /// Null means no successful backup is on record. This is distinct from any real timestamp.
        /// </summary>
        [DataMember]
        public DateTime? LastSuccessfulBackup { get; set; }

        [DataMember]
        public DateTime? LastFailedBackup { get; set; }

        [DataMember]
        public DateTime? LastSuccessfulRestore { get; set; }

        [DataMember]
        public DateTime? LastFailedRestore { get; set; }

        [DataMember]
        public string LastRestoreError { get; set; }

        /// <summary>
        /// Kept apart from IncludedInSubscription, so the two flags can be read independently of
        /// each other.
        /// </summary>
        [DataMember]
        public bool SuppressedDueToSubscription { get; set; }
        [DataMember]
        public TenantItemStatus Status { get; set; }
        [DataMember]
        public bool NoBackupSource { get; set; }
        [DataMember]
        public bool LastWarningHasSkippedItems { get; set; }
        [DataMember]
        public bool LastWarningHasSkippedPermissions { get; set; }
        /// <summary>
        /// Each of these error strings has a job id paired with it, and the internal text sits
        /// beside the one shown to users. Keep the pairs consistent when setting them.
        /// </summary>
        [DataMember]
        public string LastBackupErrorJobId { get; set; }
        [DataMember]
        public string LastRestoreErrorInternal { get; set; }
        [DataMember]
        public string LastBackupErrorInternal { get; set; }
        [DataMember]
        public string LastRestoreErrorJobId { get; set; }
        [DataMember]
        public OfficeObjectType ItemType { get; set; }
        [DataMember]
        public bool NoDrive { get; set; }
        /// <summary>
        /// Nullable, so "not counted" (null) stays distinct from zero failures since the last
        /// success.
        /// </summary>
        [DataMember]
        public int? NumberOfFailedBackupsSinceLastSuccessfulBackup { get; set; }
        [DataMember]
        public TenantItemState State { get; set; }

        [DataMember]
        public bool IsInDegradedState { get; set; }
    }
}
