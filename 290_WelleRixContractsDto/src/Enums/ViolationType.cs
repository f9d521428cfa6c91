/*
 * Violation kinds with implicit values from Unknown 0 to ExternalTeamsPermissionExpiration 26, so
 * inserting a member anywhere but the end shifts every later number.
 */
namespace WelleRix.Contracts.Dto.Enums
{
	public enum ViolationType
	{
		Unknown,
		ExternalSharingLevel,
		DefaultShareLinkScope,
		DefaultShareLinkRole,
		GuestAccessExpiration,
		AnyoneLinkExpiration,
		/// <summary>
		/// Site permission kinds take the values 6 through 13.
		/// </summary>
		NewInternalSitePermission,
		NewIndirectInternalSitePermission,
		EveryoneExceptExternalSitePermission,
		PublicGroupSitePermission,
		PublicOwnerGroupSitePermission,
		EveryoneSitePermission,
		ExternalSitePermission,
		IndirectExternalSitePermission,
		/// <summary>
		/// Item permission kinds take the values 14 through 22.
		/// </summary>
		NewInternalItemPermission,
		NewIndirectInternalItemPermission,
		EveryoneExceptExternalItemPermission,
		OrganizationLinkItemPermission,
		PublicGroupItemPermission,
		EveryoneItemPermission,
		ExternalItemPermission,
		IndirectExternalItemPermission,
		AnonymousLinkItemPermission,
		/// <summary>
		/// Teams expiration kinds take the values 23 through 26.
		/// </summary>
		InternalTeamsItemExpiration,
		InternalTeamsPermissionExpiration,
		ExternalTeamsItemExpiration,
		ExternalTeamsPermissionExpiration
	}
}
