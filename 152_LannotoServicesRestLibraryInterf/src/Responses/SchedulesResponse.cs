/*
 * Adds a list of backup schedules to the base success and error fields.
 */
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Contracts.Dto.Rest;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	[DataContract]
	public class SchedulesResponse : BaseResponse
	{
		[DataMember]
		public List<BackupSchedule> BackupSchedules { get; set; }

		/// <summary>
		/// Starts with an empty list so callers can iterate without a null check.
		/// </summary>
		public SchedulesResponse()
		{
			BackupSchedules = new List<BackupSchedule>();
		}
	}
}
