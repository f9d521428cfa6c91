/*
 * A serializable description of one file a job works on: its identifier, source and destination
 * paths, and an action code that starts as Unknown.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.DataBehaviors;

namespace Lannoto.Contracts.Data.Jobs
{

	[DataContract]
	public class JobFile : IIdentifiable
	{
		#region Serialized Properties

		[DataMember]
		public string ID { get; set; }

		[DataMember]
		public string SourceFilePath { get; set; }

		[DataMember]
		public string DestinationFilePath { get; set; }

		[DataMember]
		public ActionCode ActionCode { get; set; }

		#endregion Serialized Properties

		public JobFile()
		{
			ActionCode = ActionCode.Unknown;
		}

	}
}
