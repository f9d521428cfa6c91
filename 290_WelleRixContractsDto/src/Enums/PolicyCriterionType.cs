/*
 * Flag set of policy criteria with one bit each, so several criteria combine into one value by
 * bitwise OR, e.g. ItemsSharedWithEveryone | FullAudit is 2 + 4096 = 4098.
 */
using System;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Criteria of the policy defined for an MPM site.
	/// </summary>
	[Flags]
	public enum PolicyCriterionType
	{
		/// <summary>
		/// Zero means no bit is set; HasFlag(Unknown) is true for every value, so test membership
		/// with &amp; instead.
		/// </summary>
		Unknown = 0,
		NewItemPermissionAccess = 1 << 0,
		ItemsSharedWithEveryone = 1 << 1,
		IndirectGroupAccess = 1 << 2,
		ItemsSharedWithExternal = 1 << 3,
		ItemsSharedUsingAnonymousLinks = 1 << 4,
		PublicGroupPrivacyLevel = 1 << 5,
		ExternalSharingLevel = 1 << 6,
		DefaultSharingLink = 1 << 7,
		DefaultLinkPermission = 1 << 8,
		GuestAccessExpiration = 1 << 9,
		AnyoneLinkExpiration = 1 << 10,
		ViolationGracePeriod = 1 << 11,
		FullAudit = 1 << 12,
		FullAuditRequiresTwoUsers = 1 << 13,
		SharingWithTrustedDomains = 1 << 14,
		SendEmailNotification = 1 << 15,
		TeamsItemsLinksExpiration = 1 << 16,
		TeamsItemsExpiration = 1 << 17,
		AutoFixSharingViolations = 1 << 18,
		AutoDeleteTeamsSharedItems = 1 << 19,
		/// <summary>
		/// The highest bit is 1 &lt;&lt; 20 (1048576), which leaves bits 21 to 30 of the int free
		/// below the sign bit.
		/// </summary>
		EnforceAutomaticSettings = 1 << 20
	}
}
