/*
 * Adds a list of history detail records, exposed as HistoryReports, to the base success and error
 * fields.
 */
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Contracts.Dto.Rest;
using System.Collections.Generic;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	public class OperationHistoryDetailsResponse : BaseResponse
	{
		public List<OperationHistoryDetails> HistoryReports { get; set; }

		/// <summary>
		/// Starts with an empty list rather than null.
		/// </summary>
		public OperationHistoryDetailsResponse()
		{
			HistoryReports = new List<OperationHistoryDetails>();
		}
	}
}
