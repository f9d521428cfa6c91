/*
 * Settings an endpoint runs with, built from a policy and endpoint data and stamped with the
 * current settings version at construction. It can report whether its encryption key differs from
 * another settings object's key. It writes most of its fields into a property dictionary for
 * tracing, leaving out the key and license data.
 */
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.Common.Tracing.Formatters;
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class EndpointSettings : IEndpointSettings, IRenderableAsProperties
    {
        /// <summary>
        /// Mutable static shared by all instances; each constructor call copies its current value
        /// into SettingsVersion, so instances created before a change keep the old version.
        /// </summary>
        public static EndpointSettingsVersions LatestVersion;

        public EndpointSettings()
        {
            SettingsVersion = LatestVersion;
        }

        public bool IsApproved { get; set; }

        public bool IsLicensed { get; set; }

        public bool IsDisabled { get; set; }

        public bool BackupLimitTime { get; set; }

        public bool RetentionPolicy { get; set; }

        public bool BandwidthThrottle { get; set; }

        public bool WarnMissingDirectory { get; set; }

        public bool WarnSkippedCompOrEnc { get; set; }

        public bool WarnSkippedSparseFiles { get; set; }

        public int RetentionPolicyValue { get; set; }

        public int BandwidthThrottleValue { get; set; }

        public string Id { get; set; }

        public string EntityId { get; set; }

        public BackupTypes BackupType { get; set; }

        public TimeSpan BackupSchedule { get; set; }

        public TimeSpan BackupLimitTimeEnd { get; set; }

        public TimeSpan BackupLimitTimeStart { get; set; }

        public Guid RealmId { get; set; }

        public string EncryptionKey { get; set; }

        public LicenseInformation LicenseInformation { get; set; }

        /// <summary>
        /// Set from LatestVersion at construction; nothing in this class changes it afterwards.
        /// </summary>
        public EndpointSettingsVersions SettingsVersion { get; set; }

        public EndpointManagerMspSettings EndpointManagerMspSettings { get; set; }

        public List<PolicyIncludedDirectory> IncludedDirectoryList { get; set; }

        /// <summary>
        /// Returns true when exactly one of the two keys is null, or when both are set and not
        /// Equal. Two null keys count as unchanged. For example null against "abc" gives true,
        /// "abc" against "ABC" gives true, and null against null gives false.
        /// </summary>
        public bool IsEncryptionKeyChanged(IEndpointSettings newEndpointSettings)
        {
            if ((newEndpointSettings.EncryptionKey != null) && (this.EncryptionKey == null))
                return true;
            if ((newEndpointSettings.EncryptionKey == null) && (this.EncryptionKey != null))
                return true;
            if (newEndpointSettings.EncryptionKey != null && newEndpointSettings.EncryptionKey.Equals(this.EncryptionKey) == false)
                return true;

            return false;
        }

        /// <summary>
        /// Uses Add, so props must not already hold any of these keys, since a Dictionary throws on
        /// a duplicate. EncryptionKey, LicenseInformation, SettingsVersion,
        /// EndpointManagerMspSettings and IncludedDirectoryList are not written.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props.Add("Id", this.Id);
            props.Add("EntityId", this.EntityId);
            props.Add("RealmId", this.RealmId);
            props.Add("BackupType", this.BackupType);
            props.Add("IsApproved", this.IsApproved);

            props.Add("BackupSchedule", this.BackupSchedule);
            props.Add("BackupLimitTime", this.BackupLimitTime);
            props.Add("RetentionPolicy", this.RetentionPolicy);
            props.Add("BandwidthThrottle", this.BandwidthThrottle);
            props.Add("RetentionPolicyValue", this.RetentionPolicyValue);
            props.Add("BandwidthThrottleValue", this.BandwidthThrottleValue);
            props.Add("BackupLimitTimeStart", this.BackupLimitTimeStart);
            props.Add("BackupLimitTimeEnd", this.BackupLimitTimeEnd);
            props.Add("WarnMissingDirectory", this.WarnMissingDirectory);
            props.Add("WarnSkippedCompOrEnc", this.WarnSkippedCompOrEnc);
            props.Add("WarnSkippedSparseFiles", this.WarnSkippedSparseFiles);
            props.Add("IsLicensed", this.IsLicensed);
            props.Add("IsDisabled", this.IsDisabled);
        }
    }
}
