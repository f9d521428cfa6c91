/*
 * A progress snapshot for a running operation that can be sent in a message. It holds byte
 * counters (Current, Total, BytesPerSecond), file and step counters, operation codes, customer
 * fields and flags for abort, pause, marquee and visibility. Clone builds a new instance member by
 * member. Every member is a value type or string, so the copy shares nothing mutable with the
 * source.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers {
	[DataContract]
	public class BaseProgressObject {

		[DataMember]
		public bool ShowingCurrentInBytes { get; set; }

		/// <summary>
		/// BytesPerSecond, Current and Total are long, so byte counts above the Int32 range fit
		/// without overflow.
		/// </summary>
		[DataMember]
		public long BytesPerSecond { get; set; }

		[DataMember]
		public long Current { get; set; }
		[DataMember]
		public long Total { get; set; }
		[DataMember]
		public bool ShowMarquee { get; set; }
		[DataMember]
		public string CurrentOperationCode { get; set; }
		[DataMember]
		public string CurrentSubOperationCode { get; set; }
		[DataMember]
		public int FileCurrent { get; set; }
		[DataMember]
		public int FileTotal { get; set; }
		[DataMember]
		public string CurrentFilePath { get; set; }
		[DataMember]
		public bool AllowAbort { get; set; }
		[DataMember]
		public bool AllowPause { get; set; }
		[DataMember]
		public bool CurrentlyPaused { get; set; }
		[DataMember]
		public bool GroupProgress { get; set; }
		[DataMember]
		public int CurrentStep { get; set; }
		[DataMember]
		public int TotalSteps { get; set; }
		[DataMember]
		public string CustomerId { get; set; }
		[DataMember]
		public string CustomerDisplayName { get; set; }
		[DataMember]
		public bool Visible { get; set; } = true; //Visible must default to true to avoid breaking changes with old agents

		[DataMember]
		public bool ReplicationInProgress { get; set; }

	    /// <summary>
	    /// All twenty members are copied here. A member added to the class must also be added here,
	    /// or the clone will carry its default value instead (false, zero, null, or true for
	    /// Visible).
	    /// </summary>
	    public BaseProgressObject Clone() {
	        return new BaseProgressObject() {GroupProgress = GroupProgress, ShowingCurrentInBytes = ShowingCurrentInBytes, Current = Current, Total = Total, BytesPerSecond = BytesPerSecond, ShowMarquee = ShowMarquee, CurrentOperationCode = CurrentOperationCode, CurrentSubOperationCode = CurrentSubOperationCode, FileCurrent = FileCurrent, FileTotal = FileTotal, CurrentFilePath = CurrentFilePath, AllowAbort = AllowAbort, AllowPause = AllowPause, CurrentlyPaused = CurrentlyPaused, CurrentStep = CurrentStep, TotalSteps = TotalSteps, CustomerId = CustomerId, CustomerDisplayName = CustomerDisplayName, Visible = Visible, ReplicationInProgress = ReplicationInProgress };
	    }
	}
}
