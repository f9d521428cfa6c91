/*
 * Backup location for S3 storage holding a bucket, service URL, access credentials and an optional
 * retention period. The constructor accepts only a location type whose storage medium is S3 and
 * sets the base restore type to UseCustomFileForRestoreableVersions.
 */
using System;
using Lannoto.Store.Contracts.Resource;
using MessagePack;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts.Locations
{
    [DataContract]
    public class S3BackupLocation : BackupLocation, Interfaces.ICloudBackupLocation
    {
        public S3BackupLocation(BackupLocationType backupLocationType) :
            base(backupLocationType, BackupLocation.RestoreTypes.UseCustomFileForRestoreableVersions)
        {
            // Any other medium throws ArgumentException naming the parameter.
            if (backupLocationType.GetStorageMedium() != StorageMedium.S3)
                throw new ArgumentException(string.Format("Storage medium must be {0}", StorageMedium.S3),
                    nameof(backupLocationType));
        }
        
        [DataMember]
        public string AccessKey { get; set; }
        
        [DataMember]
        public string Secret { get; set; }
        
        [DataMember]
        public string BucketName { get; set; }

        [DataMember]
        public string ServiceURL { get; set; }

        [DataMember]
        public TimeSpan? RetentionPeriod { get; set; }

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);

            // AccessKey and Secret are not written to the property bag; keys already present are
            // overwritten.
            props[nameof(BucketName)] = BucketName;
            props[nameof(ServiceURL)] = ServiceURL;
            props[nameof(RetentionPeriod)] = RetentionPeriod;

        }
    }
}
