/*
 * Serializable reply carrying a file-consistent notification flag alongside a SimpleResponse.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class FileConsistentNotificationResult
    {
        [DataMember] public bool FileConsistentNotification { get; set; }
        [DataMember] public SimpleResponse SimpleResponse { get; set; }
    }
}
