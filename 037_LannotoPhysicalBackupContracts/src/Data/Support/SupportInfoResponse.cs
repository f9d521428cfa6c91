/*
 * Reply from a support information request: a numeric status, a message, and the contact data it
 * carries.
 */
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data.Support
{
    [DataContract]
    public class SupportInfoResponse
    {
        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public SupportInfoResponseData Data { get; set; }
    }
}
