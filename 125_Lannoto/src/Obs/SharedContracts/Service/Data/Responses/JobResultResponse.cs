/*
 * Returns a job's id and operation result. The constructor fills Result, so a newly built instance
 * never has it null.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Obs.SharedContracts.Service.Data.Responses
{
	[DataContract]
	public class JobResultResponse : BaseResponse
	{
		[DataMember]
		public string JobId { get; set; }

		[DataMember]
		public BaseOperationResult Result { get; set; }

		public JobResultResponse()
		{
			Result = new BaseOperationResult();
		}
	}
}
