/*
 * Wraps a PhysicalServerLicense object under the SetLicenseKey tag. The type comes from the
 * PhysicalServerApi namespace rather than PhysicalServerSdk.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerApi;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerSetLicenseKeyInstruction: BaseInstruction
    {
        public PhysicalServerSetLicenseKeyInstruction()
        {
            InstructionType = InstructionType.SetLicenseKey;
        }

        [DataMember]
        public PhysicalServerLicense PhysicalServerLicense { get; set; }
    }
}
