using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// Verification job input. VersionTime names a version that is expected to already exist at
    /// VerificationLocation.
    /// </summary>
    [DataContract]
    public class VerificationParameters : BaseOperationParameters
    {
        /// <summary>
        /// The parameters needed to find the backup versions to verify.
        /// </summary>
        [DataMember]
        public BackupLocation VerificationLocation { get; set; }

        /// <summary>
        /// Describes which of the potentially several versions of data to verify.
        /// </summary>
        [DataMember]
        public BackupVersionFormat BackupVersionFormat { get; set; }

        /// <summary>
        /// Describes the entity to be verified. In the case of Dedup data stores, this determines which bumps and realms of blobs to scan against the dump file/DT Restore.
        /// </summary>
        [DataMember]
        public string CustomerId { get; set; }

        /// <summary>
        /// Describes the concrete time of the point in time version to verify, that the location has already been inspected via get-version and that the required point in time version exists on said location.
        /// </summary>
        [DataMember]
        public DateTime VersionTime { get; set; }

        /// <summary>
        /// Set for a deeper verification pass.
        /// </summary>
        [DataMember]
        public bool DeepVerification { get; set; }

        /// <summary>
        /// The vm will be started in a sandboxed/isolated environment follow by the SDK verifier if this property is true.
        /// </summary>
        [DataMember]
        public bool Sandbox { get; set; }

        /// <summary>
        /// Key sent with the job. LoadDecryptionKeyFromConfig is the alternative that keeps the key
        /// out of the message.
        /// </summary>
        [DataMember]
        public String DecryptionKey { get; set; }

        [DataMember]
        public bool LoadDecryptionKeyFromConfig { get; set; }

        [DataMember]
        public RealmSelector RealmSelector { get; set; }
    }
}
