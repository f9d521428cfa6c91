/*
 * Reports the outcome of checking a backup location: reachability and credentials, bucket,
 * container and region faults, versioning, lifecycle, object-lock and immutability settings, and
 * read, write and certificate failures. Each member has its own explicit number, running from 0 to
 * 62 without gap or repeat, so adding or moving a member never shifts another's value. The data
 * contract writes members by name, so renaming one changes what crosses the wire, while code that
 * stores or casts the integer relies on the numbers.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.LocationManagement
{
    /// <summary>
    /// Under DataContract only members marked EnumMember can be serialized, and every member here
    /// carries the mark.
    /// </summary>
    [DataContract]
    public enum BackupLocationAvailablityStatus
    {
        /// <summary>
        /// Zero is the default of any enum field, so a status never set reads as Unknown.
        /// </summary>
        [EnumMember]
        Unknown = 0, //empty value
        [EnumMember]
        Connected = 1,
        [EnumMember]
        NotConnected = 2,
        [EnumMember]
        IncorrectCredentials = 3,
        [EnumMember]
        IncorrectCredentialsAzure = 4,
        [EnumMember]
        IncompatibleVersion = 5,
        [EnumMember]
        ParentHostIsNotResponding = 6,
        [EnumMember]
        IncorrectCredentialsForParentHost = 7,
        /// <summary>
        /// Some conditions have a general member and per-provider members, such as BucketNotFound,
        /// BucketNotFoundAws and BucketNotFoundWasabi at 8, 9 and 10, so a test for one condition
        /// must name each of its forms.
        /// </summary>
        [EnumMember]
        BucketNotFound = 8,
        [EnumMember]
        BucketNotFoundAws = 9,
        [EnumMember]
        BucketNotFoundWasabi = 10,
        [EnumMember]
        IncorrectBucketRegion = 11,
        [EnumMember]
        IncorrectBucketRegionAws = 12,
        [EnumMember]
        IncorrectBucketRegionWasabi = 13,
        [EnumMember]
        BucketVersioningEnabled = 14,
        [EnumMember]
        BucketVersioningEnabledAws = 15,
        [EnumMember]
        BucketVersioningEnabledWasabi = 16,
        [EnumMember]
        VersioningEnabledAzure = 17,
        [EnumMember]
        TimeBasedRetentionPolicyEnabledAzure = 18,
        [EnumMember]
        BucketVersioningEnabledButNotNeeded = 19,
        [EnumMember]
        CloudServerTimeDiscrepancy = 20,
        [EnumMember]
        IncorrectContainerName = 21,
        [EnumMember]
        ImmutabilitySupportDisabledAzure = 22,
        [EnumMember]
        MFADeleteEnabledS3 = 23,
        [EnumMember]
        ObjectLockingDisabledS3 = 24,
        [EnumMember]
        TestConnectionDeleteError = 25,
        [EnumMember]
        BucketLifecycleNotDefault = 26,
        [EnumMember]
        BucketLifecycleNotLastVersionOnly = 27,
        [EnumMember]
        BackblazeConnectionError = 28,
        [EnumMember]
        BackblazeObjectlockingEnabled = 29,
        [EnumMember]
        S3BackupConnectionVersioningDisabled = 30,
        // Appended for the MSP client (294), which names them.
        [EnumMember] NotAvailable = 31,
        // Appended for the engine (221), which names them.
        [EnumMember] FailedValidation = 32,
        [EnumMember] FailedS3 = 33,
        [EnumMember] FailedUncPath = 34,
        [EnumMember] BackupArchiveNotExist = 35,
        [EnumMember] SharingFailed = 36,
        [EnumMember] FailedUnableToAccessVhd = 37,
        [EnumMember] FailedAzureInsufficientRights = 38,
        [EnumMember] FailedCloudLocationDoesNotExist = 39,
        [EnumMember] FailedAzureEndpointsNotResponding = 40,
        [EnumMember] FailedAzureHttpProxyServerMisconfigured = 41,
        [EnumMember] FailedPublicDns = 42,
        [EnumMember] FailedChallengeResponseError = 43,
        [EnumMember] FailedS3NotSupported = 44,
        [EnumMember] FailedLocationHasImmutableData = 45,
        [EnumMember] FailedAzureStorageAccountDoesNotExist = 46,
        [EnumMember] FailedVlanProxySettings = 47,
        [EnumMember] FailedMspWriteNotAllowed = 48,
        [EnumMember] FailedLocationDoesNotSupportImmutability = 49,
        /// <summary>
        /// Success is 50, amid the failures, so zero does not mean success.
        /// </summary>
        [EnumMember] Success = 50,
        [EnumMember] FailedServerCertificateNotValid = 51,
        [EnumMember] FailedRootFolderHasInvalidFormat = 52,
        [EnumMember] FailedCannotReadFromBackupLocation = 53,
        [EnumMember] FailedCannotWriteToBackupLocation = 54,
        [EnumMember] FailedIncompatibleDataStore = 55,
        [EnumMember] FailedObjectLockConfigurationNotFound = 56,
        [EnumMember] FailedObjectLockConfigurationAccessDenied = 57,
        [EnumMember] FailedObjectLockUnknown = 58,
        [EnumMember] FailedObjectLockEnabledPropertyIsNotSet = 59,
        [EnumMember] FailedObjectLockNotEnabled = 60,
        [EnumMember] FailedLocationDoesNotSupportADirectoryTarget = 61,
        /// <summary>
        /// Pending is the highest value; a member added after it without a number would take 63.
        /// </summary>
        [EnumMember] Pending = 62
    }
}
