/*
 * A transmission datum whose message type is fixed to Heartbeat.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.MspClient
{
	[DataContract]
	public class HeartbeatDatum : BaseTransmissionDatum
	{
		public HeartbeatDatum()
		{
			// Sets the message type inherited from BaseTransmissionDatum, so a new instance always
			// reports itself as a heartbeat.
			MessageType = MessageType.Heartbeat;
		}
	}
}
