/*
 * Extension mapping that combines a policy with endpoint identity data and an encryption key into
 * the settings object an endpoint runs with.
 */
using Lannoto.EndPointBackup.Contracts.Interfaces;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    public static class EndpointPolicyMappers
    {
        public static EndpointSettings ToEndpointSettings(this EndpointPolicy endpointPolicy, EndpointInfo endpointInfo, string encryptionKey)
        {
            // A null policy yields null rather than an empty settings object; endpointInfo is read
            // below, so it must be non-null.
            if (endpointPolicy == null) return null;

            // Id, RealmId, IsApproved and IsLicensed come from endpointInfo, and the rest come
            // from the policy. IsDisabled is true when the disabled state is Disabled or
            // AccessPolicyNotRemoved. IncludedDirectoryList is the same list instance as the
            // policy's, so edits to one show in the other.
            return new EndpointSettings
            {
                BackupLimitTime = endpointPolicy.BackupLimitTime,
                RetentionPolicy = endpointPolicy.RetentionPolicy,
                BandwidthThrottle = endpointPolicy.BandwidthThrottle,
                WarnSkippedCompOrEnc = endpointPolicy.WarnSkippedCompOrEnc,
                WarnMissingDirectory = endpointPolicy.WarnMissingDirectory,
                WarnSkippedSparseFiles = endpointPolicy.WarnSkippedSparseFiles,
                RetentionPolicyValue = endpointPolicy.RetentionPolicyValue,
                BandwidthThrottleValue = endpointPolicy.BandwidthThrottleValue,
                BackupType = endpointPolicy.BackupType,
                Id = endpointInfo.Id,
                EncryptionKey = encryptionKey,
                RealmId = endpointInfo.RealmId,
                IsApproved = endpointInfo.IsApproved,
                IsLicensed = endpointInfo.IsLicensed,
                IsDisabled = endpointInfo.DisabledState==EndpointDisabledState.Disabled || endpointInfo.DisabledState==EndpointDisabledState.AccessPolicyNotRemoved,
                EntityId = endpointPolicy.EntityId,
                IncludedDirectoryList = endpointPolicy.IncludedDirectoryList,
                BackupLimitTimeStart = endpointPolicy.BackupLimitTimeStart,
                BackupLimitTimeEnd = endpointPolicy.BackupLimitTimeEnd,
                BackupSchedule = endpointPolicy.BackupSchedule,
            };
        }
    }
}
