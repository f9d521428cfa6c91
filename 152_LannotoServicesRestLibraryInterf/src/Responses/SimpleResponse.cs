/*
 * Adds a single string payload to the base success and error fields.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	[DataContract]
	public class SimpleResponse : BaseResponse
	{
		[DataMember]
		public string Data { get; set; }
	}
}
