using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// Restore from offsite storage.
    /// </summary>
    [DataContract]
    public class OffsiteRestoreParameters : RestoreParameters
    {
        /// <summary>
        /// We need this temporarily, until the logic to get this from the offsite storage (which is no in GetConfiguredDestinations) is properly
        /// implemented in RestoreOperationBase.
        /// </summary>
        public BackupLocation TargetBackupLocation { get; set; }

        /// <summary>
        /// We need to set this in the RestoreActionProgressController when we call the check for local seed hierarchy. However, as it cannot be extracted again
        /// we are storing it in here from there.
        /// </summary>
        public string RealmFolderPath { get; set; }

        [DataMember]
        public RealmSelector RealmSelector { get; set; }
    }
}
