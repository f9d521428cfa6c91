/*
 * Instruction details carrying one AzureBackupLocation to set; the property holds a single
 * location, not a list.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointSdk.BackupLocations;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerSetBackupLocationDetails
    {
        [DataMember]
        public AzureBackupLocation BackupLocation { get; set; }
    }
}
