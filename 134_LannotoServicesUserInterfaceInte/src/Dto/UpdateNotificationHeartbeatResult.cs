/*
 * Serializable heartbeat reply with two flags, whether the host needs an update and whether the
 * notification was seen, plus a SimpleResponse.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class UpdateNotificationHeartbeatResult
    {
        [DataMember] public bool HostRequiresUpdate { get; set; }
        [DataMember] public bool UpdateNotificationSeen { get; set; }
        [DataMember] public SimpleResponse SimpleResponse { get; set; }
    }
}
