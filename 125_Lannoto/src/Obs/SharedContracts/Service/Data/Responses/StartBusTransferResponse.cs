/*
 * Returns what a bus data transfer needs: a session encryption key, a TCP port and an
 * authorisation token.
 */
using System.Runtime.Serialization;

namespace Lannoto.Obs.SharedContracts.Service.Data.Responses
{
	[DataContract]
	public class StartBusTransferResponse : BaseResponse
	{
		[DataMember]
		public byte[] SessionEncryptionKey { get; set; }

		[DataMember]
		public int TcpPort { get; set; }

		[DataMember]
		public string AuthorisationToken { get; set; }
	}
}
