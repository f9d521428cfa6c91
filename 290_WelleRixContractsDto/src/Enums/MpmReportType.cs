using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: An enum used for reporting purposes
	/// </summary>
	[Serializable]
	[DataContract]
	public enum MpmReportType
	{
		/// <summary>
		/// A matrix that shows users vs sites vs permissions per site
		/// </summary>
		[EnumMember]
		PermissionMatrixReport = 1,

		/// <summary>
		/// A list of sites for one user
		/// </summary>
		[EnumMember]
		UserAccessReport = 2,

		/// <summary>
		/// A list of externally shared content
		/// </summary>
		[EnumMember]
		ExternallySharedCotentReport = 3,

		/// <summary>
		/// A summary of changes over the last 24h
		/// </summary>
		[EnumMember]
		DailySummaryReport = 4,

		/// <summary>
		/// A list of violations that are not marked as approved
		/// </summary>
		[EnumMember]
		DetectedViolations = 5,

		/// <summary>
		/// A list detailing operations on the sites and item level for an item over its entire history from day 1
		/// </summary>
		[EnumMember]
		FullAuditRequired = 6,

		/// <summary>
		/// A detailed timeline of operations on a site
		/// </summary>
		[EnumMember]
		OperationHistoryReport = 7
	}
}
