/*
 * Instruction details carrying the backup path for configuring the installation.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerConfigureInstallationDetails
    {
        [DataMember]
        public string BackupPath { get; set; }
    }
}
