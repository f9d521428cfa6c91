/*
 * Serializable item kinds with implicit values from Unknown 0 to Item 7, so inserting a member
 * shifts every later number.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	[Serializable]
	[DataContract]
	public enum MpmItemType
	{
		[EnumMember]
		Unknown,
		[EnumMember]
		Site,
		[EnumMember]
		Folder,
		[EnumMember]
		File,
		[EnumMember]
		DocumentLibrary,
		[EnumMember]
		User,
		[EnumMember]
		Group,
		[EnumMember]
		Item
	}
}
