using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
	/// <summary>
	/// Description: A list of client types .
	/// </summary>
	[Serializable]
	[DataContract]
	public enum ClientType
	{
		/// <summary>
		/// Used when talking to the Agent.
		/// </summary>
		[EnumMember]
		Agent,
		/// <summary>
		/// Used when talking to one specific browser.
		/// </summary>
		[EnumMember]
		Browser,
		/// <summary>
		/// Used when talking to a user account.
		/// </summary>
		[EnumMember]
		UserAccount,
		/// <summary>
		/// Used when talking to multiple clients.
		/// </summary>
		[EnumMember]
		AllBrowsers,
		/// <summary>
		/// Used when talking to the Worker.
		/// </summary>
		[EnumMember]
		Worker,
		/// <summary>
		/// Used when talking to connectors.
		/// </summary>
		[EnumMember]
		Connector,
		/// <summary>
		/// Agent through AOS take 0 to 6 by position; the following members are pinned at 8 and 9,
		/// so no member has the value 7.
		/// </summary>
		[EnumMember]
		AOS,

		[EnumMember]
		PhysicalServerAgent = 8,

		[EnumMember]
		EndpointManager = 9,
	}
}
