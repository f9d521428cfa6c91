/*
 * Adds a list of job statuses to the base success and error fields.
 */
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Contracts.Dto.Rest;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	[DataContract]
	public class JobStatusesResponse : BaseResponse
	{
		[DataMember]
		public List<JobStatus> Statuses { get; set; }

		/// <summary>
		/// Starts empty so a response with no statuses still iterates safely.
		/// </summary>
		public JobStatusesResponse()
		{
			Statuses = new List<JobStatus>();
		}
	}
}
