/*
 * Serializable heartbeat reply for a file-level restore: an integer progress value, a heartbeat
 * brief and a SimpleResponse.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class FileLevelRestoreHeartbeatResult
    {
        [DataMember] public int Progress { get; set; }
        [DataMember] public FileLevelRestoreHeartbeatBrief HeartbeatResult { get; set; }
        [DataMember] public SimpleResponse SimpleResponse { get; set; }
    }
}
