/*
 * Reports one backup policy's delete outcome. The delete-backup-policies response carries a list
 * of these.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class DeleteBackupPolicyResponseResult
    {
        [DataMember]
        public BackupPolicyIdentifier BackupPolicyIdentifier { get; set; }

        [DataMember]
        public DeleteBackupPolicyResult DeleteBackupPolicyResult { get; set; }
    }
}
