/*
 * Reports an endpoint operation's progress as a data contract: a Current/Total pair of long
 * counters, a marquee flag, the current operation code, and abort, pause and paused flags.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Activity.Endpoint
{
	/// <summary>
	/// Description: Holds informations about an endpoint progress.
	/// </summary>
	[DataContract]
	public class EndpointProgress
	{
		[DataMember]
		public long Current { get; set; }

		/// <summary>
		/// Nothing here keeps Total above zero, so check it before dividing Current by it.
		/// </summary>
		[DataMember]
		public long Total { get; set; }

		[DataMember]
		public bool ShowMarquee { get; set; }

		[DataMember]
		public string CurrentOperationCode { get; set; }

		[DataMember]
		public bool AllowAbort { get; set; }

		[DataMember]
		public bool AllowPause { get; set; }

		[DataMember]
		public bool CurrentlyPaused { get; set; }
	}
}
