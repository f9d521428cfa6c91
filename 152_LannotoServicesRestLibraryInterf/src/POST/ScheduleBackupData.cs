/*
 * Describes a backup schedule: enabled state, type, start time, day of month, primary and
 * secondary day lists, a monthly flag and whether offsite follows.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;

namespace Lannoto.Services.Rest.Library.Interface.POST
{
	[DataContract]
	public class ScheduleBackupData
	{
		[DataMember]
		public string DayOfMonth { get; set; }

		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public bool FollowWithOffsite { get; set; }

		/// <summary>
		/// No constructor allocates the day lists, so they are null until set or deserialized.
		/// </summary>
		[DataMember]
		public List<string> PrimaryDays { get; set; }

		[DataMember]
		public string ScheduleType { get; set; }

		[DataMember]
		public List<string> SecondaryDays { get; set; }

		[DataMember]
		public bool SecondaryMonthly { get; set; }

		[DataMember]
		public string StartTime { get; set; }
	}
}
