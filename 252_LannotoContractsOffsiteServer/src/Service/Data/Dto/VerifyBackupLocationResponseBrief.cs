/*
 * Result of verifying a backup location: an integer availability status and whether a local or UNC
 * path exists.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class VerifyBackupLocationResponseBrief
    {
        [DataMember(Name = "backupLocationAvailabilityStatus")]
        public int BackupLocationAvailabilityStatus { get; set; }

        [DataMember(Name = "localOrUncPathExists")]
        public bool LocalOrUncPathExists { get; set; }
    }
}
