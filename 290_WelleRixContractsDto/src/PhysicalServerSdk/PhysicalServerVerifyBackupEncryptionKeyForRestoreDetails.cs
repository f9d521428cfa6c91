/*
 * Names the backup version and location whose encryption key is to be verified for a restore; no
 * key is carried here.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerVerifyBackupEncryptionKeyForRestoreDetails
    {
        [DataMember] public PhysicalServerBackupVersion BackupVersion { get; set; }
        [DataMember] public PhysicalServerBackupLocation BackupLocation { get; set; }
    }
}
