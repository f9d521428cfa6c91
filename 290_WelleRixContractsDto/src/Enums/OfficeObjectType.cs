/*
 * Flags enum of office object kinds. Every member after Unknown is a distinct power of two, so
 * kinds combine with bitwise OR; for example, Mailbox | Planner is 68.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Represents types of office objects
	/// </summary>
	[Serializable]
	[DataContract]
	[Flags]
	public enum OfficeObjectType
	{
		/// <summary>
		/// Because this value is zero, HasFlag(Unknown) is true for any value.
		/// </summary>
		[EnumMember]
		Unknown = 0,
		[EnumMember]
		SharePointSite = 1,
		[EnumMember]
		OneDriveAccount = 2,
		[EnumMember]
		Mailbox = 4,
		[EnumMember]
		GroupMailbox = 8,
		[EnumMember]
		Conversation = 16,
		[EnumMember]
		TeamsChats = 32,
		[EnumMember]
		Planner = 64,
		[EnumMember]
		OneNote = 128,
		[EnumMember]
		GroupOneNote = 256,
		[EnumMember]
		InPlaceArchiveMailbox = 512,
		[EnumMember]
		EntraIdGroup = 1024,
		[EnumMember]
		EntraIdUser = 2048
	}
}
