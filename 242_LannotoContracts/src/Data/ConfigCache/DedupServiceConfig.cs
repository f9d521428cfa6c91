using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ConfigCache
{
    /// <summary>
    /// Address and port of the dedup service for one machine configuration.
    /// </summary>
    [DataContract]
    public class DedupServiceConfig
    {
        /// <summary>
        /// FK - Id of the machine configuration
        /// </summary>
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Address { get; set; }

        [DataMember]
        public int Port { get; set; }
    }
}
