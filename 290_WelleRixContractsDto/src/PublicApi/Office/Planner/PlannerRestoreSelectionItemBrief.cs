using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;
using System;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Planner
{
	/// <summary>
	/// One plan, bucket or task picked for restore; RestoreSelectionType says which of the three it
	/// is.
	/// </summary>
	[DataContract]
	public class PlannerRestoreSelectionItemBrief 
	{
		/// <summary>
		/// The item selected for restore.
		/// </summary>
		[DataMember]
		public string PlanId { get; set; }
		/// <summary>
		/// [OPTIONAL]
		/// The bucket selected for restore.
		/// </summary>
		[DataMember]
		public string BucketId { get; set; }
		/// <summary>
		/// [OPTIONAL]
		/// The task selected for restore.
		/// </summary>
		[DataMember]
		public string TaskId { get; set; }
		/// <summary>
		/// The last modified date of the item.
		/// </summary>
		[DataMember]
		public DateTimeOffset VersionTimestamp { get; set; }
		/// <summary>
		/// Desribes if the item is a PLAN, BUCKET or TASK.
		/// </summary>
		[DataMember]
		public PlannerRestoreSelectionType RestoreSelectionType { get; set; }

		/// <summary>
		/// Nullable, unlike ModifiedOn, so a missing creation date can be sent as null.
		/// </summary>
		[DataMember]
		public DateTime? CreatedOn { get; set; }

		[DataMember]
		public DateTime ModifiedOn { get; set; }
	}

}
