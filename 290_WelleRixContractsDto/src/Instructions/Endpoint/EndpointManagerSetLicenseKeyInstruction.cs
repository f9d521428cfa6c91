/*
 * Instruction that sets InstructionType to SetLicenseKey when it is constructed and carries the
 * license key details as its one data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerSetLicenseKeyInstruction : BaseInstruction
    {
        public EndpointManagerSetLicenseKeyInstruction()
        {
            InstructionType = InstructionType.SetLicenseKey;
        }

        [DataMember]
        public EndpointManagerSetLicenseKeyDetails SetLicenseKeyDetails { get; set; }
    }
}
