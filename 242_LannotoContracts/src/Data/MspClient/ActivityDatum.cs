/*
 * Message carrying raw progress-container bytes for one entity, tagged by its constructor with the
 * SendActivity message type.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.MspClient
{
    [DataContract]
    public class ActivityDatum : BaseTransmissionDatum
    {
        public ActivityDatum()
        {
            MessageType = MessageType.SendActivity;
        }

        [DataMember]
        public byte[] ProgressContainers { get; set; }

        [DataMember]
        public string EntityId { get; set; }
    }
}
