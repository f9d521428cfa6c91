/*
 * Input for a retention cleanup job: the location to clean, whether it is a drive rotation
 * location, a root folder name, and retention settings keyed by string per VM. The dictionary
 * starts null.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    [DataContract]
    public class RetentionCleanupParameters : BaseOperationParameters
    {
        [DataMember]
        public bool CleanupLocationIsDriveRotation { get; set; }
        [DataMember]
        public BackupLocation CleanupLocation { get; set; }
        [DataMember]
        public string RootFolderName { get; set; }
        [DataMember]
        public Dictionary<string, RetentionSettings> VmsRetentionSettings { get; set; }
    }
}
