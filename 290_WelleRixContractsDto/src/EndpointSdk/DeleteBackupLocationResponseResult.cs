/*
 * Reports one backup location's delete outcome. The delete-backup-locations response carries a
 * list of these.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class DeleteBackupLocationResponseResult
    {
        [DataMember]
        public BackupLocationIdentifier BackupLocationIdentifier { get; set; }

        [DataMember]
        public DeleteBackupLocationResult DeleteBackupLocationResult { get; set; }
    }
}
