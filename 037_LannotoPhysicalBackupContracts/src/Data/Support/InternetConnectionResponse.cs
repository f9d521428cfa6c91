/*
 * Reply to an internet connection check, carrying a numeric status and a message.
 */
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data.Support
{
    [DataContract]
    public class InternetConnectionResponse
    {
        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
