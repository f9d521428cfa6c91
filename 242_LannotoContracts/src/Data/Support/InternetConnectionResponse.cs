/*
 * Carries a connectivity result as a status code, which starts at 0 unless set, and a message.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Support
{
    [DataContract]
    public class InternetConnectionResponse
    {
        [DataMember]
        public int Status { get; set; } = 0;

        [DataMember]
        public string Message { get; set; }
    }
}
