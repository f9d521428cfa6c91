/*
 * Wraps a PhysicalServerStartInstallationDetails object under the PushUpdate tag. The details
 * object stays null until the sender sets it.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerPushUpdateInstruction : BaseInstruction
    {
        public PhysicalServerPushUpdateInstruction()
        {
            InstructionType = InstructionType.PushUpdate;
        }

        [DataMember]
        public PhysicalServerStartInstallationDetails StartInstallationDetails { get; set; }
    }
}
