using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Enum for describing potential warnings to backups.
	/// </summary>
	[Serializable, DataContract]
	[Flags]
	public enum BackupWarningType
	{
		/// <summary>
		/// Flags enum: Item | Permission is 3, and Unknown (0) means no warning bit is set.
		/// </summary>
		[EnumMember]
		Unknown = 0,
		[EnumMember]
		Item = 1,
		[EnumMember]
		Permission = 2
	}
}
