/*
 * REST response that extends BaseResponse with a serializable list of BackupLocation items.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Dto.Rest;
using Lannoto.Contracts.Dto;

namespace Lannoto.Contracts.Data.Rest.Responses
{
	[DataContract]
	public class BackupLocationsResponse : BaseResponse
	{
		[DataMember]
		public List<BackupLocation> BackupLocations { get; set; }
	}
}
