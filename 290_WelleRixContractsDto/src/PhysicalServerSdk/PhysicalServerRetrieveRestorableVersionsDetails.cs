/*
 * Names a backup location and server whose restorable versions are wanted; unlike the volume and
 * restore requests, it carries no version.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerRetrieveRestorableVersionsDetails
    {
        [DataMember] public PhysicalServerBackupLocation BackupLocation { get; set; }
        [DataMember] public PhysicalServerRestorableServer PhysicalServer { get; set; }
    }
}
