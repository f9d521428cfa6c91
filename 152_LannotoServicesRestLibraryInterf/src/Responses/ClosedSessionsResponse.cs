/*
 * Adds a list of closed sessions to the base success and error fields.
 */
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Contracts.Dto.Rest;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	[DataContract]
	public class ClosedSessionsResponse : BaseResponse
	{
		[DataMember]
		public List<ClosedSession> ClosedSessions { get; set; }

		/// <summary>
		/// Starts with an empty list so callers can iterate without a null check.
		/// </summary>
		public ClosedSessionsResponse()
		{
			ClosedSessions = new List<ClosedSession>();
		}
	}
}
