/*
 * Store service address and port with an id; ConfigCacheDatabase leaves it null until one is set.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ConfigCache
{
    [DataContract]
    public class StoreServiceConfig
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string Address { get; set; }
        [DataMember]
        public int Port { get; set; }
    }
}
