using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Infrastructure
{
	/// <summary>
	/// Description: Potential action to be taken when communicating with an entity.
	/// </summary>
	[DataContract]
	public enum ActionType
	{
		/// <summary>
		/// Values are implicit (0, 1, 2) by position, so new members belong at the end.
		/// </summary>
		[EnumMember]
		Create,
		[EnumMember]
		Update,
		[EnumMember]
		Delete
	}
}
