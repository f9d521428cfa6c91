/*
 * Serializable progress snapshot exchanged as a data contract. It holds byte counters and rate,
 * file and step counters, operation codes, pause and abort permissions, and the customer it
 * belongs to. Clone builds a new instance by assigning every property, so later changes to the
 * clone's fields do not reach the source; string properties still refer to the same immutable
 * strings.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Store.Bus {
	[DataContract]
	public class BaseProgressObject {
		[DataMember]
		public Boolean ShowingCurrentInBytes { get; set; }
		[DataMember]
		public Int64 BytesPerSecond { get; set; }
		[DataMember]
		public Int64 Current { get; set; }
		[DataMember]
		public Int64 Total { get; set; }
		[DataMember]
		public Boolean ShowMarquee { get; set; }
		[DataMember]
		public String CurrentOperationCode { get; set; }
		[DataMember]
		public String CurrentSubOperationCode { get; set; }
		[DataMember]
		public Int32 FileCurrent { get; set; }
		[DataMember]
		public Int32 FileTotal { get; set; }
		[DataMember]
		public String CurrentFilePath { get; set; }
		[DataMember]
		public Boolean AllowAbort { get; set; }
		[DataMember]
		public Boolean AllowPause { get; set; }
		[DataMember]
		public Boolean CurrentlyPaused { get; set; }
		[DataMember]
		public Boolean GroupProgress { get; set; }
		[DataMember]
		public Int32 CurrentStep { get; set; }
		[DataMember]
		public Int32 TotalSteps { get; set; }
		[DataMember]
		public String CustomerId { get; set; }
		[DataMember]
		public String CustomerDisplayName { get; set; }
		[DataMember]
		public Boolean Visible { get; set; } = true;
		[DataMember]
		public Boolean ReplicationInProgress { get; set; } = false;

		/// <summary>
		/// Copies all twenty properties one at a time. A property added to the class must also be
		/// added here, or clones will quietly keep its default value.
		/// </summary>
		public BaseProgressObject Clone() {
			return new BaseProgressObject {
				GroupProgress = GroupProgress,
				ShowingCurrentInBytes = ShowingCurrentInBytes,
				Current = Current,
				Total = Total,
				BytesPerSecond = BytesPerSecond,
				ShowMarquee = ShowMarquee,
				CurrentOperationCode = CurrentOperationCode,
				CurrentSubOperationCode = CurrentSubOperationCode,
				FileCurrent = FileCurrent,
				FileTotal = FileTotal,
				CurrentFilePath = CurrentFilePath,
				AllowAbort = AllowAbort,
				AllowPause = AllowPause,
				CurrentlyPaused = CurrentlyPaused,
				CurrentStep = CurrentStep,
				TotalSteps = TotalSteps,
				CustomerId = CustomerId,
				CustomerDisplayName = CustomerDisplayName,
				Visible = Visible,
				ReplicationInProgress = ReplicationInProgress
			};
		}
	}
}
