/*
 * Status of an instant-boot session as an integer code, with an ErrorNotificationBrief alongside.
 */
using Lannoto.Contracts.Data.Jobs;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class InstantBootStatusBrief
    {
        [DataMember]
        public string SessionId { get; set; }
        [DataMember]
        public int Status { get; set; }
        [DataMember]
        public ErrorNotificationBrief ErrorMessage { get; set; }
    }
}
