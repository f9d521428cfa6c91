/*
 * Describes an S3-compatible bucket used as a backup target, as a serializable data contract. Its
 * clone builds a new credential object instead of sharing the original one.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class S3BackupLocation : BackupLocation
    {
        public S3BackupLocation()
        {
            // DataContractSerializer does not run constructors, so deserialized instances take
            // LocationType from the serialized data, not from this assignment.
            LocationType = Config.LocationType.S3;
        }

        [DataMember]
        public S3BackupLocationType S3Type { get; set; }
        [DataMember]
        public S3AccountCredential Credential { get; set; }
        [DataMember]
        public string Region { get; set; }
        [DataMember]
        public string BucketName { get; set; }

        public override string ToString()
        {
            // Returns null when BucketName has not been set.
            return BucketName;
        }

        public override bool IsLannotoShared()
        {
            // Always false for this type, whatever the bucket or credential.
            return false;
        }

        /// <summary>
        /// Hides the base Clone; copies the credential with its hash settings and clear-text flag,
        /// and throws if Credential is null.
        /// </summary>
        public object Clone()
        {
            return new S3BackupLocation()
            {
                ID = this.ID,
                Description = Description,
                BackupLocationPoolId = BackupLocationPoolId,
                Priority = Priority,
                Credential = new S3AccountCredential(Credential.ID, Credential.AccessKey, Credential.SecretAccessKey, Credential.HashType, Credential.HashIterations, Credential.AccessKeyIsClearText),
                LocationType = LocationType,
                Region = Region,
                BucketName = BucketName,
                S3Type = S3Type
            };
        }

        /// <summary>
        /// Chooses the S3-compatible provider. Because EnumMember sets no Value, each member is
        /// serialized under its declared name.
        /// </summary>
        [DataContract]
        public enum S3BackupLocationType
        {
            [EnumMember]
            AWS,
            [EnumMember]
            Wasabi,
            [EnumMember]
            _MinIO
        }
    }

}
