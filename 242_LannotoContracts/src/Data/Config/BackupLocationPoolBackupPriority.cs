using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Enums;
using Lannoto.Vmb.SharedContracts.Data.StorageManagement;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// A null BackupPriority means no priority has been set.
    /// </summary>
    [DataContract]
    public class BackupLocationPoolBackupPriority
    {
        [DataMember]
        public string BackupLocationPoolId { get; set; }
        [DataMember]
        public int? BackupPriority { get; set; }
    }
}
