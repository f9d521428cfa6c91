using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Controllers.Common.Data
{
    /// <summary>
    /// Represents cached config.
    /// 
    /// This object gets persisted in the working folder.
    /// </summary>
    [DataContract]
    public class WorkingFolderCachedConfig : IRenderableAsProperties
    {
        /// <summary>
        /// Field initializers use this instead of DateTime.MinValue so the unset dates carry UTC
        /// kind and compare consistently with the other UTC timestamps.
        /// </summary>
        public static readonly DateTime DateTimeMinValueUtc =
            DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

        /// <summary>
        /// The last successful backup version that got copied to the cache.
        /// It means that if this date is updated, it will also have the actual
        /// backup version inside it, and the user can expect there to be at
        /// least one valid file on that location.
        /// </summary>
        [DataMember]
        public DateTime? LastSuccessfulBackupVersionTimeUtc;

        /// <summary>
        /// The last successful milestone, or re-save of a version to a different
        /// realm.
        /// </summary>
        [DataMember]
        public DateTime LastSuccessfulMilestoneTimeUtc = DateTimeMinValueUtc;

        /// <summary>
        /// The last application consistent backup, if any.
        /// </summary>
        [DataMember]
        public DateTime LastSuccessfulApplicationConsistentUtc = DateTimeMinValueUtc;

        /// <summary>
        /// Backup location string summary
        /// </summary>
        [DataMember]
        public string BackupLocationStringSummary;

        /// <summary>
        /// Replication server string summary
        /// </summary>
        [DataMember]
        public string ReplicationLocationStringSummary;

        /// <summary>
        /// Configuration version 
        /// </summary>
        [DataMember]
        public int Version;

        /// <summary>
        /// The realm guid that the last successful milestone/backup version
        /// also has.
        /// </summary>
        [DataMember]
        public Guid RealmGuid;

        /// <summary>
        /// Also part of last successful restore point. Any new backups will
        /// go to this realm path - unless a new realm is selected.
        /// </summary>
        [DataMember]
        public string RealmFolderPath;

        /// <summary>
        /// Checksum/identifier of the backup location.
        /// </summary>
        [DataMember]
        public byte[] BackupLocationChecksum;

        /// <summary>
        /// Checksum/identifier of the replication server.
        /// </summary>
        [DataMember]
        public byte[] ReplicationLocationChecksum;

        /// <summary>
        /// Checksum/identifier of the realm selector of the backup plan.
        /// </summary>
        [DataMember]
        public byte[] RealmSelectorChecksum;

        /// <summary>
        /// Helps to remember for a certain backup location whether last application
        /// consistency attempt failed.
        /// </summary>
        [DataMember]
        public bool LastApplicationConsistentFailed;

        /// <summary>
        /// Helps remember whether replication enabled or not for a backup plan.
        /// </summary>
        [DataMember]
        public bool ReplicationEnabled;

        /// <summary>
        /// Helps remember whether replication active or not for a backup plan.
        /// </summary>
        [DataMember]
        public bool ReplicationActive;

        /// <summary>
        /// Only local and network locations can be cached; any other location type throws before
        /// the summary or checksum is touched, so a failed update leaves both fields unchanged.
        /// </summary>
        public void UpdateBackupLocation(BackupLocation location)
        {
            switch (location)
            {
                case LocalBackupLocation localBackupLocation:
                    BackupLocationStringSummary = localBackupLocation.ToString();
                    break;

                case NetworkBackupLocation networkBackupLocation:
                    BackupLocationStringSummary = networkBackupLocation.ToString();
                    break;

                default:
                    throw new NotSupportedException("Location is not supported as working folder cache config : " +
                                                    location.GetType());
            }

            // The checksum, not the string summary, is what ConfigChanged compares, so any
            // serialized field of the location counts as a change even if ToString output stays
            // the same.
            BackupLocationChecksum = GetBackupLocationHash(location);
        }

        /// <summary>
        /// A null location means replication is off; it is stored as an empty checksum and empty
        /// summary rather than null so the comparison has a defined value on both sides.
        /// </summary>
        public void UpdateReplicationLocation(BackupLocation location)
        {
            if (location != null)
            {
                switch (location)
                {
                    case ServerBackupLocation serverBackupLocation:
                        ReplicationLocationStringSummary = serverBackupLocation.ToString();
                        break;

                    default:
                        // Only server locations are accepted for replication; other types throw
                        // without changing the cached replication fields.
                        throw new NotSupportedException(
                            "Replication Location is not supported as working folder cache config : " +
                            location.GetType());
                }

                ReplicationLocationChecksum = GetBackupLocationHash(location);
            }
            else
            {
                ReplicationLocationChecksum = new byte[0];
                ReplicationLocationStringSummary = string.Empty;
            }
        }

        public void UpdateRealmSelector(RealmSelector selector)
        {
            // Throws if selector is null, since the hash is taken from it directly.
            RealmSelectorChecksum = selector.GetRealmSelectorHash();
        }

        /// <summary>
        /// Returns true if the cached config differs from the configuration passed in,
        /// and false if it is unchanged.
        /// </summary>
        public bool ConfigChanged(WorkingFolderCachedConfig otherConfig)
        {
            // A missing previous config is treated as a change, so the first run always reports
            // one.
            if (otherConfig == null)
            {
                return true;
            }

            // The summaries, dates, realm fields and LastApplicationConsistentFailed are not
            // compared; only checksums, Version and the two replication flags decide a change.
            return ByteArray.Comparer.Compare(otherConfig.BackupLocationChecksum, BackupLocationChecksum) != 0 ||
                   ByteArray.Comparer.Compare(otherConfig.RealmSelectorChecksum, RealmSelectorChecksum) != 0 ||
                   otherConfig.Version != Version ||
                   ByteArray.Comparer.Compare(otherConfig.ReplicationLocationChecksum, ReplicationLocationChecksum) !=
                   0 || otherConfig.ReplicationEnabled != ReplicationEnabled ||
                   otherConfig.ReplicationActive != ReplicationActive;
        }

        /// <summary>
        /// Hashes the DataContract XML of the runtime type, so two locations are equal only when
        /// every data member serializes identically; renaming or adding a data member on a location
        /// type changes every stored checksum and reports a change once.
        /// </summary>
        private byte[] GetBackupLocationHash(BackupLocation location)
        {
            using (var ms = new MemoryStream())
            {
                DataContractSerializer ser = new DataContractSerializer(location.GetType());
                ser.WriteObject(ms, location);
                return GetByteArrayHash(ms.ToArray());
            }
        }

        /// <summary>
        /// MD5 here serves only as a 16-byte change fingerprint of the serialized location.
        /// </summary>
        private static byte[] GetByteArrayHash(byte[] input)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(input);
            }
        }

        /// <summary>
        /// The checksums are written as raw byte arrays, and the application-consistency failure
        /// flag and replication flags are not rendered.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(LastSuccessfulMilestoneTimeUtc)] = LastSuccessfulMilestoneTimeUtc;
            props[nameof(LastSuccessfulApplicationConsistentUtc)] = LastSuccessfulApplicationConsistentUtc;
            props[nameof(LastSuccessfulBackupVersionTimeUtc)] = LastSuccessfulBackupVersionTimeUtc;
            props[nameof(RealmGuid)] = RealmGuid;
            props[nameof(RealmFolderPath)] = RealmFolderPath;
            props[nameof(Version)] = Version;
            props[nameof(BackupLocationStringSummary)] = BackupLocationStringSummary;
            props[nameof(BackupLocationChecksum)] = BackupLocationChecksum;
            props[nameof(RealmSelectorChecksum)] = RealmSelectorChecksum;
            props[nameof(ReplicationLocationStringSummary)] = ReplicationLocationStringSummary;
            props[nameof(ReplicationLocationChecksum)] = ReplicationLocationChecksum;
        }
    }
}
