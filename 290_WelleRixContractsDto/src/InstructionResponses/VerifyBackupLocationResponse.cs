/*
 * Reports backup location availability as a plain int, along with whether a local or UNC path
 * exists.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [DataContract]
    [System.Serializable]
    public class VerifyBackupLocationResponse
    {
        [DataMember]
        public int BackupLocationAvailabilityStatus { get; set; }

        [DataMember]
        public bool LocalOrUncPathExists { get; set; }
    }
}
