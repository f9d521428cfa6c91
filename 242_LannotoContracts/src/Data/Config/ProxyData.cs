/*
 * Describes proxy settings: the mode through ProxyOptions, the address and port, and an optional
 * user name and password for the proxy.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data;


namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class ProxyData
    {
        [DataMember]
        public ProxyOptions Options { get; set; }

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
