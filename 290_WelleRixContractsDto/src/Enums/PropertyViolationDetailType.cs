using System;
namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: The available SharePoint property types that define a violation
	/// </summary>
	public enum PropertyViolationDetailType
	{
		/// <summary>
		/// Values are implicit by position; each names which property type a violation detail
		/// describes.
		/// </summary>
		Unknown,
		ExternalSharingState,
		SharingLinkType,
		SharingLinkScope,
		TimeSpan,
		GroupViolationDetail,
		SitePermissionDetail
	}
}
