/*
 * Adds a list of backup locations to the base success and error fields.
 */
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Contracts.Dto.Rest;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	[DataContract]
	public class BackupLocationsResponse : BaseResponse
	{
		[DataMember]
		public List<BackupLocation> BackupLocations { get; set; }

		/// <summary>
		/// Starts with an empty list so callers can iterate without a null check.
		/// </summary>
		public BackupLocationsResponse()
		{
			BackupLocations = new List<BackupLocation>();
		}
	}
}
