/*
 * Carries a list of virtual machine identifiers under the ConfiguredRestorableData tag.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PublicApi.Infrastructure;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class ConfiguredRestorableDataInstruction : BaseInstruction
    {
        public ConfiguredRestorableDataInstruction()
        {
            InstructionType = InstructionType.ConfiguredRestorableData;
        }

        /// <summary>
        /// The list isn't initialised, so it stays null unless the sender assigns it.
        /// </summary>
        [DataMember]
        public List<VirtualMachineIdentifier> VirtualMachines { get; set; }
    }
}
