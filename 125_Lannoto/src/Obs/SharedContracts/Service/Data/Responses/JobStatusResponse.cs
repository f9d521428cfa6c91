/*
 * Returns a job's id, controller status and progress. The constructor sets Status to its default
 * value and Progress to a fresh progress object.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Obs.SharedContracts.Service.Data.Responses
{
	[DataContract]
	public class JobStatusResponse : BaseResponse
	{
		[DataMember]
		public string JobId { get; set; }

		[DataMember]
		public OperationControllerStatus Status { get; set; }

		[DataMember]
		public BaseProgressObject Progress { get; set; }

		public JobStatusResponse()
		{
			Status = default(OperationControllerStatus);
			Progress = new BaseProgressObject();
		}
	}
}
