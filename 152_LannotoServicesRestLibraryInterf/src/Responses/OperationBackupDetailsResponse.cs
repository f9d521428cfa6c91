/*
 * Adds a list of backup detail records, exposed as BackupReports, to the base success and error
 * fields.
 */
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Contracts.Dto.Rest;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	[DataContract]
	public class OperationBackupDetailsResponse : BaseResponse
	{
		[DataMember]
		public List<OperationBackupDetails> BackupReports { get; set; }

		/// <summary>
		/// Starts with an empty list so callers can iterate without a null check.
		/// </summary>
		public OperationBackupDetailsResponse()
		{
			BackupReports = new List<OperationBackupDetails>();
		}
	}
}
