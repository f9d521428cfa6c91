/*
 * Pairs a backup location pool with the status of its offsite copies, as one data contract.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;

namespace WelleRix.Contracts.Dto.PublicApi.VmOffsiteCopyLocations
{
    [DataContract]
    public class OffsiteBackupLocationWithStatus
    {
        [DataMember]
        public BackupLocationPoolBrief BackupLocationPool { get; set; }

        [DataMember]
        public OffsiteCopyStatus OffsiteCopyStatus { get; set; }
    }
}
