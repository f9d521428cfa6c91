using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Values are pinned explicitly; NoError is 1, so the default 0 reads as Unknown rather than
	/// success.
	/// </summary>
	[Serializable]
	[DataContract]
	public enum GrantErrorType
	{
		/// <summary>
		/// A default value that should not occur
		/// </summary>
		[EnumMember]
		Unknown = 0,

		/// <summary>
		/// No error, i.e. that all is well
		/// </summary>
		[EnumMember]
		NoError = 1,

		/// <summary>
		/// Something is wrong, grants are probably null
		/// </summary>
		[EnumMember]
		Generic = 2,

		/// <summary>
		/// Tenant admin cancelled the process
		/// </summary>
		[EnumMember]
		UserCancelled = 3,

		/// <summary>
		/// Grants is not null but they don't contain the tenantId that is expected
		/// </summary>
		[EnumMember]
		UnexpectedTenantIdGranted = 4,

		/// <summary>
		/// for ReGrants
		/// </summary>
		[EnumMember]
		TenantReAddGracePeriodNotExpired = 5,

		/// <summary>
		/// for ReGrants
		/// </summary>
		[EnumMember]
		TenantAlreadyExists = 6
	}
}
