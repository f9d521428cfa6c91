using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: This enum describes what type of Office365ResourceType is used.
	/// </summary>
	[Serializable]
	[DataContract]
	[Flags]
	public enum Office365ResourceType
	{
		/// <summary>
		/// Flags enum of single bits; a mailbox with its in-place archive is Mailbox |
		/// InPlaceArchive, which is 17. Unknown (0) means no bit is set.
		/// </summary>
		[EnumMember]
		Unknown = 0,
		/// <summary>
		/// Can be used for any mailbox type;
		/// </summary>
		[EnumMember]
		Mailbox = 1,
		/// <summary>
		/// Can be used for any drive type;
		/// </summary>
		[EnumMember]
		Drive = 2,
		/// <summary>
		/// Represents chats;
		/// </summary>
		[EnumMember]
		Chat = 4,
		/// <summary>
		/// Represents plans.
		/// </summary>
		[EnumMember]
		Planner = 8,
		/// <summary>
		/// Represents 365 In Place Archive.
		/// </summary>
		[EnumMember]
		InPlaceArchive = 16,
		/// <summary>
		/// Represents OneNote notebooks.
		/// </summary>
		[EnumMember]
		OneNote = 32,
		/// <summary>
		/// Represents entra ids
		/// </summary>
		[EnumMember]
		EntraId = 64,
	}
}
