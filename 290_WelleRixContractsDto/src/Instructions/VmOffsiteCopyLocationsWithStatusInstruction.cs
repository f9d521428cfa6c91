/*
 * Wraps a list of virtual machine identifiers in an instruction tagged
 * VmOffsiteCopyLocationsWithStatus, with the public constructor chaining to the private one so the
 * type tag is set before the list is stored.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
	public class VmOffsiteCopyLocationsWithStatusInstruction : BaseInstruction
	{
		private VmOffsiteCopyLocationsWithStatusInstruction()
		{
			InstructionType = InstructionType.VmOffsiteCopyLocationsWithStatus;
		}

		public VmOffsiteCopyLocationsWithStatusInstruction(List<VirtualMachineIdentifier> virtualMachineIdentifiers) : this()
		{
			// The caller's list reference is kept without a copy or null check, so later changes
			// to that list show here.
			VirtualMachineIdentifiers = virtualMachineIdentifiers;
		}

		/// <summary>
		/// Private setter, so DataContractSerializer can set it when reading the message.
		/// </summary>
		[DataMember]
		public List<VirtualMachineIdentifier> VirtualMachineIdentifiers { get; private set; }
	}
}
