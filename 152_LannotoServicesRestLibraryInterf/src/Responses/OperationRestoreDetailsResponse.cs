/*
 * Adds a list of restore detail records, exposed as RestoreReports, to the base success and error
 * fields.
 */
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Contracts.Dto.Rest;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	[DataContract]
	public class OperationRestoreDetailsResponse : BaseResponse
	{
		[DataMember]
		public List<OperationRestoreDetails> RestoreReports { get; set; }

		/// <summary>
		/// Starts with an empty list so callers can iterate without a null check.
		/// </summary>
		public OperationRestoreDetailsResponse()
		{
			RestoreReports = new List<OperationRestoreDetails>();
		}
	}
}
