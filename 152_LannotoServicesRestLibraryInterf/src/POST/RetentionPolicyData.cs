/*
 * Retention policy request with a day count, a primary flag, GFS archival settings for weekly,
 * monthly and yearly copies, and optional security challenge credentials.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;

namespace Lannoto.Services.Rest.Library.Interface.POST
{
	[DataContract]
	public class RetentionPolicyData
	{
		/// <summary>
		/// Held as a string, so the day count is not checked as a number by this class.
		/// </summary>
		[DataMember]
		public string RetentionDays { get; set; }

		[DataMember]
		public bool IsPrimary { get; set; }

		[DataMember]
		public string GfsArchivalPolicy { get; set; }

		[DataMember]
		public string GfsArchiveWeekly { get; set; }

		[DataMember]
		public string GfsArchiveMonthly { get; set; }

		[DataMember]
		public string GfsArchiveYearly { get; set; }

		[DataMember]
		public SecurityChallengeCredentials SecurityChallengeCredentials { get; set; } // nullable, in case you are authorized via username / password session
	}
}
