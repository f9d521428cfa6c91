/*
 * A session id with its instant-boot status as an integer code.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class InstantBootSessionBrief
    {
        [DataMember]
        public string SessionId { get; set; }
        [DataMember]
        public int InstantBootStatus { get; set; }
    }
}
