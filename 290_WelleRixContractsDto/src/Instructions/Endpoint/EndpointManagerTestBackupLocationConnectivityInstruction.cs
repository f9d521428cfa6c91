/*
 * Instruction whose constructor sets InstructionType to TestConnectionBackupLocation, a value
 * worded differently from the class name, and which carries the backup location connectivity test
 * details.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerTestBackupLocationConnectivityInstruction : BaseInstruction
    {
        public EndpointManagerTestBackupLocationConnectivityInstruction()
        {
            InstructionType = InstructionType.TestConnectionBackupLocation;
        }

        [DataMember]
        public EndpointManagerTestBackupLocationConnectivityDetails TestBackupLocationConnectivityDetails { get; set; }
    }
}
