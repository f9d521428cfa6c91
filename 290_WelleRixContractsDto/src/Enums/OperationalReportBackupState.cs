using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Actual state of a backup operation detailed through the MPM or O365 business logic and bubbled up via DA.
	/// </summary>
	[Serializable]
	[DataContract]
	public enum OperationalReportBackupState
	{
		/// <summary>
		/// Unknown is pinned at 0; the remaining states follow by position, so Deleted is 9.
		/// </summary>
		[EnumMember]
		Unknown = 0,
		[EnumMember]
		Excluded,
		[EnumMember]
		NoOffice365App,
		[EnumMember]
		FirstBackupInProgress,
		[EnumMember]
		Protected,
		[EnumMember]
		ProtectedDisabled,
		[EnumMember]
		ProtectedTransientIssue,
		[EnumMember]
		TrialExpired,
		[EnumMember]
		LastBackupFailed,
		[EnumMember]
		Deleted
	}
}
