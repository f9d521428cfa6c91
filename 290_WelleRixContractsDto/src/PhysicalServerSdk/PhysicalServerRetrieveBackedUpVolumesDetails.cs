/*
 * Names what to list backed-up volumes for: a backup location, a restorable server and a backup
 * version.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerRetrieveBackedUpVolumesDetails
    {
        #region Properties

        [DataMember] public PhysicalServerBackupLocation BackupLocation { get; set; }
        [DataMember] public PhysicalServerRestorableServer PhysicalServer { get; set; }
        [DataMember] public PhysicalServerBackupVersion BackupVersion { get; set; }

        #endregion
    }
}
