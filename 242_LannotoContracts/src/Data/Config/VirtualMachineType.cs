/*
 * Data-contract enum with a single member, StandardVirtualMachine, which is 0.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
	[DataContract]
	public enum VirtualMachineType
	{
		[EnumMember]
		StandardVirtualMachine
	}
}
