/*
 * Serializable heartbeat reply for an Exchange-level restore, wrapping an extraction progress
 * brief together with a SimpleResponse.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class ExchangeLevelRestoreHeartbeatResult
    {
        [DataMember] public ExchangeExtractionProgressBrief ExchangeExtractionProgress { get; set; }
        [DataMember] public SimpleResponse SimpleResponse { get; set; }
    }
}
