using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Infrastructure
{
	/// <summary>
	/// Description: Represents a table within the infrastructure hierarchy.
	/// </summary>
	[DataContract]
	public enum Table
	{
		/// <summary>
		/// Values are implicit (0, 1, 2), so reordering or inserting members changes their numbers.
		/// </summary>
		[EnumMember]
		Infrastructure,
		[EnumMember]
		VirtualMachine,
		[EnumMember]
		Host,
	}
}
