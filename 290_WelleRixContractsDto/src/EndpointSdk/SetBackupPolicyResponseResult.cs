/*
 * Reports one backup policy's set outcome. The set-backup-policies response carries a list of
 * these.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class SetBackupPolicyResponseResult
    {
        [DataMember]
        public BackupPolicyIdentifier BackupPolicyIdentifier { get; set; }

        [DataMember]
        public SetBackupPolicyResult SetBackupPolicyResult { get; set; }
    }
}
