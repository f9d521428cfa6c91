/*
 * Returns datastores as plain strings; the constructor starts the list empty rather than null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	[DataContract]
	public class DatastoresResponse :  BaseResponse
	{
		[DataMember]
		public List<string> Datastores { get; set; }

		public DatastoresResponse()
		{
			Datastores = new List<string>();
		}
	}
}
