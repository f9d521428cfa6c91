/*
 * Common result envelope with a success flag plus error code, message and extra details, inherited
 * by the response types.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	[DataContract]
	public class BaseResponse
	{
		[DataMember]
		public bool Success { get; set; }

		[DataMember]
		public string ErrorCode { get; set; }

		[DataMember]
		public string ErrorMessage { get; set; }

		[DataMember]
		public string ErrorAdditionalDetails { get; set; }
	}
}
