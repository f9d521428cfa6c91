/*
 * Planner search criteria: bucket, task name and assignees, progress and priority, four
 * three-state flags, a creation date, and start and due date ranges.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Planner
{
	[DataContract]
	public class AdvancedPlannerSearchParameters
	{
		[DataMember]
		public string BucketName { get; set; }

		[DataMember]
		public string TaskName { get; set; }

		[DataMember]
		public List<string> TaskAssignees { get; set; }

		/// <summary>
		/// This enum and TaskPriority below are not nullable, so when unset they default to Unknown
		/// (0).
		/// </summary>
		[DataMember]
		public TaskProgress TaskProgress { get; set; }

		[DataMember]
		public TaskPriority TaskPriority { get; set; }

		/// <summary>
		/// These nullable flags have three states: null, true or false.
		/// </summary>
		[DataMember]
		public bool? HasAttachments { get; set; }

		[DataMember]
		public bool? HasChecklist { get; set; }

		[DataMember]
		public bool? Repeat { get; set; }

		[DataMember]
		public bool? HasComments { get; set; }

		/// <summary>
		/// A single date, while the start and due dates come as From and To pairs, each of which
		/// may be null.
		/// </summary>
		[DataMember]
		public DateTime? CreatedOn { get; set; }

		[DataMember]
		public DateTime? StartDateFrom { get; set; }

		[DataMember]
		public DateTime? StartDateTo { get; set; }

		[DataMember]
		public DateTime? DueDateFrom { get; set; }

		[DataMember]
		public DateTime? DueDateTo { get; set; }
	}
}
