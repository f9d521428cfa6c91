/*
 * Adds a list of hosts to the base success and error fields.
 */
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Contracts.Dto.Rest;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	[DataContract]
	public class HostsResponse : BaseResponse
	{
		[DataMember]
		public List<Host> Hosts { get; set; }

		/// <summary>
		/// Starts empty so a response with no hosts still has a list.
		/// </summary>
		public HostsResponse()
		{
			Hosts = new List<Host>();
		}
	}
}
