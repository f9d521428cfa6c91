using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: An enum describing a tenant's issue type.
	/// </summary>
	[Serializable]
	[DataContract]
	public enum UserLicenseIssueStatus
	{
		/// <summary>
		/// Values are pinned explicitly; NoIssues is 1, so the default 0 reads as Unknown rather
		/// than healthy.
		/// </summary>
		[EnumMember]
		Unknown = 0,
		/// <summary>
		/// No detected issue
		/// </summary>
		[EnumMember]
		NoIssues = 1,
		/// <summary>
		/// The user's trial expired
		/// </summary>
		[EnumMember]
		TrialExpired = 2,
		/// <summary>
		/// The user's corresponding product subscription expired
		/// </summary>
		[EnumMember]
		SubscriptionExpired = 3,
		/// <summary>
		/// The issue describes payment issues with the user's corresponding product
		/// </summary>
		[EnumMember]
		PaymentIssues = 4
	}
}
