using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Enum for describing a billing reason.
	/// </summary>
	[Serializable]
	[DataContract]
	[Flags]
	public enum Office365BillingReason
	{
		/// <summary>
		/// Unknown is -1, kept apart from None (0), which means no reason applies. Other reasons
		/// are single bits and combine, e.g. HasExchangeLicense | HasTeamsBackup is 33.
		/// </summary>
		[EnumMember]
		Unknown = -1,
		/// <summary>
		/// No reason;
		/// </summary>
		[EnumMember]
		None = 0,

		/// <summary>
		/// Has Exchange license (E3/E5/...);
		/// </summary>
		[EnumMember]
		HasExchangeLicense = 1,

		/// <summary>
		/// Has SharePoint license (E3/E5/...);
		/// </summary>
		[EnumMember]
		HasSharePointLicense = 2,

		/// <summary>
		/// Has Teams license (E3/E5/...);
		/// </summary>
		[EnumMember]
		HasTeamsLicense = 4,

		/// <summary>
		/// Has Mailboxes;
		/// </summary>
		[EnumMember]
		HasMailboxBackup = 8,

		/// <summary>
		/// Has at least one OneDrive;
		/// </summary>
		[EnumMember]
		HasOneDriveBackup = 16,

		/// <summary>
		/// Has Teams;
		/// </summary>
		[EnumMember]
		HasTeamsBackup = 32,

		/// <summary>
		/// Has Planner backup
		/// </summary>
		[EnumMember]
		HasPlannerLicense = 64
	}
}
