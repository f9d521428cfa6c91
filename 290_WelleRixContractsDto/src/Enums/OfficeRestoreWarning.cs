using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Describes what type of warnings can be applied to an Office365 Restore.
	/// </summary>
	[Serializable]
	[DataContract]
	[Flags]
	public enum OfficeRestoreWarning
	{
		/// <summary>
		/// Flags enum; both warnings together are 3, and None (0) means a restore had no warning.
		/// </summary>
		[EnumMember]
		None = 0,
		[EnumMember]
		PermissionMismatch = 1,
		[EnumMember]
		FilesFailedToRestore = 2
	}
}
