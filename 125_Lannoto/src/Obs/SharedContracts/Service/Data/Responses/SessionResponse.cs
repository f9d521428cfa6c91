/*
 * Returns the new session's id, a JWT and a protocol version, on top of the base error fields.
 */
using System.Runtime.Serialization;
using Lannoto.Common.Backup;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Obs.SharedContracts.Service.Data.Responses
{
	[DataContract]
	public class SessionResponse : BaseResponse
	{
		[DataMember]
		public string SessionId { get; set; }

		[DataMember]
		public string Jwt { get; set; }

		[DataMember]
		public ProductProtocolVersion ProductProtocolVersion { get; set; }
	}
}
