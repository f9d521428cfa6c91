using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.MspClient
{
	/// <summary>
	/// First message on a signaler connection: who the agent is and the token that proves it.
	/// </summary>
	[DataContract]
	public class HandshakeDatum : BaseTransmissionDatum
	{
		public HandshakeDatum()
		{
			MessageType = MessageType.Handshake;
		}

		[DataMember]
		public string AuthToken { get; set; }

		[DataMember]
		public string EntityId { get; set; }
	}
}
