/*
 * Response to setting a backup location, giving the location's identifier and the outcome of the
 * set.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerSetBackupLocationResponse
    {
        [DataMember]
        public BackupLocationIdentifier BackupLocationIdentifier { get; set; }

        [DataMember]
        public SetBackupLocationResult SetBackupLocationResult { get; set; }
    }
}
