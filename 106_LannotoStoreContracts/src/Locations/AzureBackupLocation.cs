using Lannoto.Store.Contracts.Interfaces;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts.Locations
{
    /// <summary>
    /// This class is used to represent a backup location for an entity, which
    /// is to be backed up to Microsoft Azure.
    /// </summary>
    [DataContract]
    public class AzureBackupLocation : BackupLocation, ICloudBackupLocation
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="backupLocationType">Must be one of StorageMedium.Azure's types</param>
        public AzureBackupLocation(BackupLocationType backupLocationType)
            : base(backupLocationType, RestoreTypes.UseCustomFileForRestoreableVersions)
        {
            // Throws ArgumentException if the type belongs to another storage medium.
            if (backupLocationType.GetStorageMedium() != StorageMedium.Azure)
                throw new ArgumentException("Storage medium must be " + StorageMedium.Azure, nameof(backupLocationType));
        }

        /// <summary>
        /// The Azure storage connection string.
        /// </summary>
        [DataMember]
        public string ConnectionString { get; set; }

        /// <summary>
        /// The Azure backup bucket (not to be confused with general S3 buckets).
        /// </summary>
        [DataMember]
        public string BucketName { get; set; }

        /// <summary>
        /// The Azure file expiry period, or null if none specified.
        /// </summary>
        [DataMember]
        public TimeSpan? RetentionPeriod { get; set; }

        /// <summary>
        /// The connection string is left out of the rendered properties.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props[nameof(BucketName)] = BucketName;
            props[nameof(RetentionPeriod)] = RetentionPeriod;
        }

        public new class DeepComparer : IEqualityComparer<AzureBackupLocation>
        {
            public static readonly DeepComparer Instance = new DeepComparer();
            public static readonly IEqualityComparer<string> ConnStringComparer = StringComparer.OrdinalIgnoreCase;

            private DeepComparer()
            {
            }

            /// <summary>
            /// Base fields are compared first, and that check also handles null and reference
            /// equality.
            /// </summary>
            public bool Equals(AzureBackupLocation x, AzureBackupLocation y)
            {
                if (!BackupLocation.DeepComparer.Instance.Equals(x, y))
                {
                    return false;
                }

                // The connection string is compared ignoring case, while the bucket name is
                // compared case-sensitively.
                return ConnStringComparer.Equals(x.ConnectionString, y.ConnectionString)
                    && Equals(x.BucketName, y.BucketName)
                    && x.RetentionPeriod == y.RetentionPeriod;
            }

            /// <summary>
            /// GetHashCode() without an argument hashes the shared comparer instance, not obj, so
            /// the base fields take no part here.
            /// </summary>
            public int GetHashCode(AzureBackupLocation obj)
            {
                return
                    BackupLocation.DeepComparer.Instance.GetHashCode() ^
                    (obj.ConnectionString == null ? 0 : ConnStringComparer.GetHashCode(obj.ConnectionString)) ^
                    (obj.BucketName == null ? 0 : obj.BucketName.GetHashCode()) ^
                    (!obj.RetentionPeriod.HasValue ? 0 : obj.RetentionPeriod.GetHashCode());
            }
        }
    }
}
