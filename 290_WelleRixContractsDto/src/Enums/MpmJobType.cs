using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Values are implicit by position; adding members anywhere but the end renumbers every later
	/// job type.
	/// </summary>
	[Serializable]
	[DataContract]
	public enum MpmJobType
	{
		/// <summary>
		/// For default initialization
		/// </summary>
		[EnumMember]
		Unknown,
		/// <summary>
		/// Set external sharing level of a site
		/// </summary>
		[EnumMember]
		SetExternalSharingLevel,
		/// <summary>
		/// Removes orphaned users from a site
		/// </summary>
		[EnumMember]
		RemoveOrphans,
		/// <summary>
		/// Removes unique permissions from DriveItems
		/// </summary>
		[EnumMember]
		RemoveDriveItemsPermissions,
		/// <summary>
		/// Revokes access to users/groups of an item
		/// </summary>
		[EnumMember]
		RevokeAccess,
		/// <summary>
		/// Removes all sharling links from an item
		/// </summary>
		[EnumMember]
		RemoveAllSharingLinks,
		/// <summary>
		/// Removes a single sharing link
		/// </summary>
		[EnumMember]
		RemoveSharingLink,
		/// <summary>
		/// Resets inheritance of an item 
		/// </summary>
		[EnumMember]
		ResetInheritance,
		/// <summary>
		/// Sets permissions on an item 
		/// </summary>
		[EnumMember]
		SetItemPermissions,
		/// <summary>
		/// Happens only when a full sync is done for the first time
		/// </summary>
		[EnumMember]
		FirstSyncComplete,
		/// <summary>
		/// Sets the permission of a user/group to a site
		/// </summary>
		[EnumMember]
		SetSitePermissions,
		/// <summary>
		/// For changes of the compliance state
		/// </summary>
		[EnumMember]
		ComplianceStateChanged,
		/// <summary>
		/// For cloning users of a site
		/// </summary>
		[EnumMember]
		CopyUserPermissions
	}
}
