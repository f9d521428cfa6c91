/*
 * Serializable proxy settings: an integer options value, an IP string and port, and a username and
 * password pair held as plain strings.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ProxyDataBrief
    {
        [DataMember]
        public int Options { get; set; }
        [DataMember]
        public string Ip { get; set; }
        [DataMember]
        public int Port { get; set; }
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string Password { get; set; }
    }
}
